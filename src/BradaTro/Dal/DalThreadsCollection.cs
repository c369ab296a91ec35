/*
 * A strongly typed list of DalThread objects built on CollectionBase: the typed add, insert,
 * lookup and indexer members wrap its InnerList, and SortByDateDesc reorders that same list in
 * place.
 */
namespace BradaTro.Dal
{
    using System;
    using System.Collections;

    public class DalThreadsCollection : CollectionBase
    {
        #region Constructors

        public DalThreadsCollection()
        {
        }

        #endregion

        public int Add(DalThread thread)
        {
            return InnerList.Add(thread);
        }

        public bool Contains(DalThread thread)
        {
            return InnerList.Contains(thread);
        }

        public int IndexOf(DalThread thread)
        {
            return InnerList.IndexOf(thread);
        }

        public void Insert(int index, DalThread thread)
        {
            InnerList.Insert(index, thread);
        }

        public void Remove(DalThread thread)
        {
            InnerList.Remove(thread);
        }

        #region Properties

        public DalThread this[int index]
        {
            // The cast fails if another type was added through the untyped IList interface.
            get { return (DalThread)InnerList[index]; }
            set { InnerList[index] = value; }
        }

        #endregion

        #region public methods

        public void SortByDateDesc()
        {
            DalThreadDateDescComparer comparer = new DalThreadDateDescComparer();
            // ArrayList.Sort is not stable, so threads with equal dates may swap order.
            InnerList.Sort(comparer);
        }

        #endregion
    }
}
