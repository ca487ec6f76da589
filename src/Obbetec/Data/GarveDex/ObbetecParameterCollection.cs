/*
 * Keeps a command's parameters in a list in the order they were added and finds them by position
 * or by name. Name lookups go through IndexOf(string), which drops one leading '@', compares names
 * exactly and scans from the start. The base class's accessors reach the same list through
 * GetParameter and SetParameter. Add names an unnamed parameter after its position. The object
 * overloads cast their argument to ObbetecParameter and throw InvalidCastException for anything
 * else.
 */
using System;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;



/******************************************************************************
* ObbetecParameterCollection Source File    
*******************************************************************************/
namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// This class is Parameter Collection for ObbetecCommand
    /// </summary>
    public class ObbetecParameterCollection : DbParameterCollection
    {
        private List<ObbetecParameter> parameters;

        #region Contructors
        public ObbetecParameterCollection() : base()
        {
            parameters = new List<ObbetecParameter>();
        }
        #endregion


        #region Properties

        /// <summary>
        /// An index outside 0 to Count-1 throws ArgumentOutOfRangeException from the list.
        /// </summary>
        public virtual new ObbetecParameter this[int index]
        {
            get { return this.parameters[index]; }
            set { this.parameters[index] = value; }
        }

        /// <summary>
        /// An unknown name makes IndexOf return -1, which the list rejects with
        /// ArgumentOutOfRangeException on both get and set.
        /// </summary>
        public virtual new ObbetecParameter this[string parameterName]
        {
            get { return this.parameters[this.IndexOf(parameterName)]; }
            set { this.parameters[this.IndexOf(parameterName)] = value; }
        }
        #endregion


        #region Methods

        public override int Count
        {
            get { return parameters.Count; }
        }

        public override bool IsFixedSize
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return ((IList)this.parameters).IsFixedSize; }
        }

        public override bool IsReadOnly
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return ((IList)this.parameters).IsReadOnly; }
        }

        public override bool IsSynchronized
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return ((IList)this.parameters).IsSynchronized; }
        }

        public override object SyncRoot
        {
            get { return ((IList)this.parameters).SyncRoot; }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Contains(ObbetecParameter param)
        {
            return this.parameters.Contains(param);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Contains(object @object)
        {
            // Anything that is not a ObbetecParameter throws InvalidCastException here.
            return this.parameters.Contains((ObbetecParameter)@object);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Contains(string name)
        {
            // True when at least one parameter has the name, after IndexOf strips a leading '@'.
            return this.IndexOf(name) == -1 ? false : true;
        }

        public virtual int IndexOf(ObbetecParameter name)
        {
            return parameters.IndexOf(name);
        }

        public override int IndexOf(object name)
        {
            return parameters.IndexOf((ObbetecParameter)name);
        }

        public override int IndexOf(string name)
        {
            string qualifiedName;

            if (name.Length > 0 && name[0] == '@')
                qualifiedName = name.Substring(1);
            else
                qualifiedName = name;

            for (int i = 0; i < parameters.Count; ++i)
            {
                if (parameters[i].ParameterName == qualifiedName)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// An unknown name gives -1, which RemoveAt(int) turns into IndexOutOfRangeException.
        /// </summary>
        public override void RemoveAt(string name)
        {
            RemoveAt(IndexOf(name));
        }

        public override void RemoveAt(int index)
        {
            if (this.Count <= index || index < 0)
                throw new IndexOutOfRangeException("The specified index does not exist.");
            else
            {
                this.parameters.RemoveAt(index);
            }
        }

        public override void CopyTo(Array arr, int index)
        {
            ((ICollection)this.parameters).CopyTo(arr, index);
        }

        public override void Clear()
        {
            parameters.Clear();
        }

        public override IEnumerator GetEnumerator()
        {
            return this.parameters.GetEnumerator();
        }

        protected override DbParameter GetParameter(int index)
        {
            return this[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            string realName;

            if (parameterName.Length > 0 && parameterName[0] == '@')
                realName = parameterName.Substring(1);
            else
                realName = parameterName;

            return this[realName];
        }

        /// <summary>
        /// Replaces the parameter that holds that name; the cast throws for a value that is not an
        /// ObbetecParameter.
        /// </summary>
        protected override void SetParameter(string parameterName, DbParameter value)
        {
            string realName;

            if (parameterName.Length > 0 && parameterName[0] == '@')
                realName = parameterName.Substring(1);
            else
                realName = parameterName;

            this[realName] = (ObbetecParameter)value;
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            this[index] = (ObbetecParameter)value;
        }

        /// <summary>
        /// The parameter is appended before it is named, so Count-1 is its own position: an unnamed
        /// parameter added third is named "2". Duplicate names and instances are accepted.
        /// </summary>
        public ObbetecParameter Add(ObbetecParameter parameter)
        {
            if (parameter == null)
                throw new ArgumentException("The value parameter is null.");
            else
            {
                parameters.Add(parameter);
                if (parameter.ParameterName == null || parameter.ParameterName.Length == 0)
                    parameter.ParameterName = String.Format("{0}", parameters.Count - 1);
            }
            return parameter;
        }

        public ObbetecParameter Add(string name, ObbetecDbType obbetecType)
        {
            parameters.Add(new ObbetecParameter(name, obbetecType));
            return this[parameters.Count - 1];
        }

        /// <summary>
        /// Returns the first position of an equal parameter, which is earlier than the new one if
        /// the same instance was already in the list.
        /// </summary>
        public override int Add(object obj)
        {
            return this.IndexOf(Add((ObbetecParameter)obj));
        }

        /// <summary>
        /// Elements are added one by one, so an element that is not an ObbetecParameter throws
        /// after the earlier ones are already in.
        /// </summary>
        public override void AddRange(Array arr)
        {
            IEnumerator enm = arr.GetEnumerator();

            while (enm.MoveNext())
                this.Add(enm.Current);
        }

        /// <summary>
        /// Unlike Add, this gives no name to an unnamed parameter; later positions shift up by one.
        /// </summary>
        public override void Insert(int index, object value)
        {
            this.parameters.Insert(index, (ObbetecParameter)value);
        }

        public override void Remove(object value)
        {
            this.parameters.Remove((ObbetecParameter)value);
        }
        #endregion

    }

}
