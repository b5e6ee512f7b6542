/*
 * Gives a data directory the IList<T> members by passing every call to one private List<T>.
 * Subclasses fill that list in Read through Add, and walk it with foreach in Write and in their
 * size sums. The list is never read-only, and the usual List<T> rules hold, such as an exception
 * when it is changed during enumeration.
 */
using System.Collections;
using System.Collections.Generic;

namespace NetPE.Core.DataDirectories
{
    /// <summary>
    /// A directory that is a list of records, so that the collection editors can show and edit it.
    /// </summary>
    public abstract class ListDataDirectory<T> : DataDirectory, IList<T>
    {
        private List<T> items = new List<T>();

        protected ListDataDirectory(DataDirectoryEntry entry)
            : base(entry)
        {
        }

        public T this[int index] { get { return items[index]; } set { items[index] = value; } }
        public int Count { get { return items.Count; } }
        public bool IsReadOnly { get { return false; } }
        public int IndexOf(T item) { return items.IndexOf(item); }
        public void Insert(int index, T item) { items.Insert(index, item); }
        public void RemoveAt(int index) { items.RemoveAt(index); }
        public void Add(T item) { items.Add(item); }
        public void Clear() { items.Clear(); }
        public bool Contains(T item) { return items.Contains(item); }
        public void CopyTo(T[] array, int index) { items.CopyTo(array, index); }
        public bool Remove(T item) { return items.Remove(item); }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }
}
