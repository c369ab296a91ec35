/*
 * Keeps DalSimpleMessage objects in a typed list by wrapping the untyped InnerList of
 * CollectionBase, so callers never cast.
 */
using System;
using System.Collections;

namespace BradaTro.Dal
{
    public class DalSimpleMessagesCollection : CollectionBase
    {
        public DalSimpleMessagesCollection() 
        {
        }
        
        public void Insert(int index, DalSimpleMessage message) 
        {
            // Using InnerList skips CollectionBase's OnInsert and OnValidate hooks.
            InnerList.Insert(index, message);
        }
        
        public void Remove(DalSimpleMessage message) 
        {
            // Only the first matching message is removed; an absent one changes nothing.
            InnerList.Remove(message);
        }
        
        public bool Contains(DalSimpleMessage message) 
        {
            return(InnerList.Contains(message));
        }

        public int IndexOf(DalSimpleMessage message) 
        {
            // Returns -1 when the message is absent.
            return(InnerList.IndexOf(message));
        }

        public int Add(DalSimpleMessage message) 
        {
            // Returns the new position, for example 0 for the first message.
            return InnerList.Add(message);
        }
        
        public DalSimpleMessage this[int index] 
        {
            get { return (DalSimpleMessage) InnerList[index]; }
            set { InnerList[index] = value; }
        }
    }
}
