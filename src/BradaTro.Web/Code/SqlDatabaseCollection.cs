/*
 * Provides a strongly typed list of SqlDatabase items on top of CollectionBase. Each method passes
 * its call straight to InnerList, so callers get SqlDatabase parameters and results without
 * casting.
 */
#region Using Directives
using System;
using System.Collections;
#endregion

namespace BradaTro.Web.Code
{
    public class SqlDatabaseCollection : CollectionBase
    {
        #region Public Methods
        public SqlDatabaseCollection()
        { }

        public void Insert(int index, SqlDatabase obj)
        {
            InnerList.Insert(index, obj);
        }

        public void Remove(SqlDatabase obj)
        {
            InnerList.Remove(obj);
        }

        public bool Contains(SqlDatabase obj)
        {
            return InnerList.Contains(obj);
        }

        public int IndexOf(SqlDatabase obj)
        {
            return InnerList.IndexOf(obj);
        }

        public int Add(SqlDatabase obj)
        {
            return InnerList.Add(obj);
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The getter casts the stored item back to SqlDatabase. An index out of range throws
        /// ArgumentOutOfRangeException from the inner ArrayList.
        /// </summary>
        public SqlDatabase this[int index]
        {
            get { return (SqlDatabase)this.InnerList[index]; }
            set { this.InnerList[index] = value; }
        }
        #endregion
    }
}
