/*
 * Copies strings into unmanaged memory and unpacks native libraries embedded in the assembly so
 * that interop code can use them. AnsiString and UnicodeString each hold one HGlobal pointer,
 * which Dispose or the finalizer frees and then sets to zero so that a second release does
 * nothing. The two dependency classes do their work in static constructors. Each picks the x86 or
 * x64 resource by pointer size and copies it into a temp folder named for the file version when
 * the copy there is missing or differs. It then checks the copy byte by byte again.
 * ScdriverDLLDependency loads the copy and keeps its module handle, while ObbetecDBDLLDependency
 * only keeps its path as an unmanaged Unicode string, and the Check methods throw ServerException
 * while that stored value is zero.
 */
using System;
using System.Runtime;
using System.IO;
using System.Data.SqlTypes;
using System.Data.Common;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace Obbetec.Data.GarveDex
{
	// String marshaller to simplify the memory allocation releasing.
	class AnsiString: IDisposable
	{
		public AnsiString(string str)
		{
			// A null input leaves the pointer zero, so Value returns IntPtr.Zero and ReleaseMem
			// skips the free.
			if (str != null)
			{
				pch = Marshal.StringToHGlobalAnsi(str);
			}
			else
			{
				pch = IntPtr.Zero;
			}
		}

		~AnsiString()
		{
			ReleaseMem();
		}

		private void DisposeNative()
		{
			ReleaseMem();
			global::System.GC.SuppressFinalize(this);
		}

		private void ReleaseMem()
		{
			if (pch != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pch);
				// Zeroing the pointer keeps a later Dispose or the finalizer from freeing the same
				// block twice.
				pch = IntPtr.Zero;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			global::System.GC.SuppressFinalize(this);
		}

		public IntPtr Value
		{
			get { return pch; }
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(
			[MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Both branches free the block, and only the disposing path also suppresses
			// finalization.
			if (disposing)
			{
				ReleaseMem();
				global::System.GC.SuppressFinalize(this);
			}
			else
			{
				ReleaseMem();
			}
		}

		private IntPtr pch;
	}


	class UnicodeString : IDisposable
	{
		public UnicodeString(string str)
		{
			pch = Marshal.StringToHGlobalUni(str);
		}

		~UnicodeString()
		{
			ReleaseMem();
		}

		private void DisposeNative()
		{
			ReleaseMem();
			global::System.GC.SuppressFinalize(this);
		}

		private void ReleaseMem()
		{
			if (pch != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pch);
				pch = IntPtr.Zero;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			global::System.GC.SuppressFinalize(this);
		}

		public IntPtr Value
		{
			get { return pch; }
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(
			[MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseMem();
				global::System.GC.SuppressFinalize(this);
			}
			else
			{
				ReleaseMem();
			}
		}

		private IntPtr pch;
	}

	[Serializable]
	public class ServerException : Exception, ISerializable
	{
		#region constructors

		protected ServerException(
		  SerializationInfo info,
		  StreamingContext context) :
			base(info, context)
		{
			
		}

		public ServerException(string message, Exception innerException) :
			base(message, innerException)
		{
			
		}

		/// exception with a custom message ...
		public ServerException(string message) :
			base(message)
		{
			
		}

		/// exception with the default constructor
		public ServerException() :
			base()
		{
		}

		#endregion
	}
	// Create the Load Dependency class to Load ScDriver dll. 
	public class ScdriverDLLDependency
	{
		//Load scdriver.dll file
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr LoadLibrary(string dllFilePath);
		public ScdriverDLLDependency()
		{
		}

		/// <summary>
		/// Returns true only when the resource exists, has the file's length and matches it byte
		/// for byte, and any exception, such as a missing file, gives false. For example, a 10-byte
		/// resource against a 12-byte file returns false before any byte is read.
		/// </summary>
		private static bool MatchesResource(string fileName, string resName)
		{
			try
			{
				using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (var res = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
				{
					if (res == null || res.Length != file.Length) return false;
					int c;
					// One byte is read from each stream per step, and because the lengths are
					// already equal the file never runs out first.
					while ((c = res.ReadByte()) != -1)
						if (c != file.ReadByte()) return false;
					return true;
				}
			}
			catch (Exception) { return false; }
		}

		public void CheckClientNativeLoaded()
		{
			if (m_hdll == IntPtr.Zero)
			{
				throw new ServerException("Failed to load native library");
			}
		}

		/// <summary>
		/// Module handle from LoadLibrary, which stays zero when the copy fails to match the
		/// resource and which CheckClientNativeLoaded reports.
		/// </summary>
		static IntPtr m_hdll = IntPtr.Zero;
		static ScdriverDLLDependency()
		{
			Stream input = null;
			Byte[] b;

			//load version number from assembly

			var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
			// The folder name carries the assembly's file version, so assemblies with different
			// versions write to separate folders.
			string workDir = Path.Combine(Path.GetTempPath(), "Obbetec.Data.GarveDex." + fvi.FileVersion.ToString());

			if (!Directory.Exists(workDir))
			{
				Directory.CreateDirectory(workDir);
			}

			string resName;

			// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so the resource matches
			// the process bitness.
			if (IntPtr.Size == 4)
				resName = "Obbetec.Data.GarveDexNative.x86.dll";
			else
				resName = "Obbetec.Data.GarveDexNative.x64.dll";

			var fileName = Path.Combine(workDir, resName);
		
				// Extraction runs only when the file is missing or differs from the resource, and
				// a matching copy from an earlier run is reused.
				if (!File.Exists(fileName) || !MatchesResource(fileName, resName))
				{
					input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName);
					try
					{
						// The new file gets an access rule that grants the well-known world group
						// read and execute.
						var everyone = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null).Translate(typeof(System.Security.Principal.NTAccount)).ToString();
						System.Security.AccessControl.FileSecurity sec = new System.Security.AccessControl.FileSecurity();
						System.Security.AccessControl.FileSystemAccessRule rule = new System.Security.AccessControl.FileSystemAccessRule(everyone, System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.AccessControlType.Allow);
						sec.AddAccessRule(rule);

						using (var output = File.Create(fileName, 1024, FileOptions.None, sec))
						{
							// Copies through a 1 MB buffer until Read returns 0 at the end of the
							// resource.
							int bufferSize = 1024 * 1024;
							b = new byte[bufferSize];
							for (; ; )
							{
								int i = input.Read(b, 0, bufferSize);
								if (i < 1) break;
								output.Write(b, 0, i);
							}
							output.Close();
						}
						b = null;
					}
					catch (Exception) { }

					// Any failure while copying is swallowed, so the byte comparison below decides
					// whether the library is used.
					if (input != null)
						input.Dispose();
				}
			
			try
			{
				// The file stays open with FileShare.Read while it is compared and loaded, so no
				// other handle can open it for writing in between.
				using (var pinned = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					if (MatchesResource(fileName, resName))
						m_hdll = LoadLibrary(fileName);
				}
			}
			catch (Exception) { }
		}
	}

	internal class ObbetecDBDLLDependency
	{
		/// <summary>
		/// Unmanaged Unicode copy of the extracted file's path, set by the static constructor, and
		/// zero when the copy did not match the resource.
		/// </summary>
		public static IntPtr DllPath;
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr LoadLibrary(string dllFilePath);
		public ObbetecDBDLLDependency()
		{
		}

		private static bool MatchesResource(string fileName, string resName)
		{
			try
			{
				using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (var res = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
				{
					if (res == null || res.Length != file.Length) return false;
					int c;
					while ((c = res.ReadByte()) != -1)
						if (c != file.ReadByte()) return false;
					return true;
				}
			}
			catch (Exception) { return false; }
		}

		public void CheckEmbeddedNativeLoaded()
		{
			if (DllPath == IntPtr.Zero)
			{
				throw new ServerException("Failed to load native library");
			}
		}

		static ObbetecDBDLLDependency()
		{
			Stream input = null;
			Byte[] b;

			//load version number from assembly

			var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
			string workDir = Path.Combine(Path.GetTempPath(), "Obbetec.Data.GarveDex." + fvi.FileVersion.ToString());

			if (!Directory.Exists(workDir))
			{
				Directory.CreateDirectory(workDir);
			}

			string resName;

			if (IntPtr.Size == 4)
				resName = "Obbetec.Data.ObbetecEmbeddedDBNative.x86.dll";
			else
				resName = "Obbetec.Data.ObbetecEmbeddedDBNative.x64.dll";

			var fileName = Path.Combine(workDir, resName);

			if (!File.Exists(fileName) || !MatchesResource(fileName, resName))
			{
				input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName);
				try
				{
					var everyone = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null).Translate(typeof(System.Security.Principal.NTAccount)).ToString();
					System.Security.AccessControl.FileSecurity sec = new System.Security.AccessControl.FileSecurity();
					System.Security.AccessControl.FileSystemAccessRule rule = new System.Security.AccessControl.FileSystemAccessRule(everyone, System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.AccessControlType.Allow);
					sec.AddAccessRule(rule);

					using (var output = File.Create(fileName, 1024, FileOptions.None, sec))
					{
						int bufferSize = 1024 * 1024;
						b = new byte[bufferSize];
						for (; ; )
						{
							int i = input.Read(b, 0, bufferSize);
							if (i < 1) break;
							output.Write(b, 0, i);
						}
						output.Close();
					}
					b = null;
				}
				catch (Exception) { }

				if (input != null)
					input.Dispose();
			}

			// This class does not load the library, and it records the path only after the copy
			// matches the resource.
			if (MatchesResource(fileName, resName))
				DllPath = Marshal.StringToHGlobalUni(fileName);
		}
	}
}
