/*
 * Creates a uniquely named embedded database folder for each instance and provides helpers the
 * tests share. Open builds a connection string from the folder path plus extra settings, Execute
 * runs a statement with optional parameters, and Parameter builds a single parameter.
 */
using System;
using System.Data;
using System.IO;

namespace Obbetec.Data.GarveDex.Tests
{
    /// <summary>
    /// An embedded database in a new temporary folder, removed again on Dispose.
    /// </summary>
    sealed class TempDatabase : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garvedex-" + Guid.NewGuid().ToString("N"));

        public TempDatabase()
        {
            using (var embedded = new ObbetecEmbedded())
                embedded.Create(Path);
        }

        public string ConnectionString
        {
            get { return "Data Source=" + Path; }
        }

        /// <summary>
        /// The extra settings follow a semicolon, so Open("Database=archive") yields "Data
        /// Source=&lt;path&gt;;Database=archive", and the default leaves a trailing semicolon.
        /// </summary>
        public ObbetecConnection Open(string extra = "")
        {
            var connection = new ObbetecConnection(ConnectionString + ";" + extra);
            connection.Open();
            return connection;
        }

        public static int Execute(ObbetecConnection connection, string sql, params ObbetecParameter[] parameters)
        {
            var command = new ObbetecCommand(sql, connection);
            foreach (ObbetecParameter parameter in parameters)
                command.Parameters.Add(parameter);
            return command.ExecuteNonQuery();
        }

        public static ObbetecParameter Parameter(string name, ObbetecDbType type, object value, ParameterDirection direction = ParameterDirection.Input)
        {
            var parameter = new ObbetecParameter(name, type);
            parameter.Direction = direction;
            parameter.Value = value;
            return parameter;
        }

        /// <summary>
        /// An IOException during deletion is swallowed, so a folder still in use is left behind
        /// instead of failing the test.
        /// </summary>
        public void Dispose()
        {
            try {
                Directory.Delete(Path, true);
            }
            catch (IOException) {
            }
        }
    }
}
