/*
 * Keeps user controls in a non-generic SortedList ordered by a caller-supplied comparer, with
 * typed access to keys and values. Add and Remove raise ItemAdded and ItemRemoved, passing the
 * item's position and, for IChildUserControl items, its parent control. The indexer setter changes
 * the list without raising either event. Clone rebuilds the list through Add, and Dispose clears
 * the list and drops it.
 */
using System;
using System.Collections;

namespace Gartelix.Common.CustomControls
{
    public class CustomSortedList<TKey, TValue> : ICloneable, IDisposable where TValue:ICustomUserControl
    {
        #region Fields

        /// <summary>
        /// Keys are ordered by currentComparer, or by their own IComparable when it is null, so
        /// every key must be comparable through one of these.
        /// </summary>
        private SortedList _Items;

        private IComparer currentComparer;

        #endregion Fields

        #region Properties

        public int Count
        {
            get
            {
                return _Items.Count;
            }
        }

        public CustomSortedList(IComparer comparer)
        {
            // The comparer is kept so that Clone can build a copy that sorts the same way.
            currentComparer = comparer;
            _Items = new SortedList(comparer);
        }

        #endregion Properties

        #region Events

        public event EventHandler<ItemOperationEventArgs> ItemAdded;

        public event EventHandler<ItemOperationEventArgs> ItemRemoved;

        #endregion Events

        #region Method

        public int IndexOfValue(TValue value)
        {
            return _Items.IndexOfValue(value);
        }

        public TKey GetKey(int index)
        {
            return (TKey)_Items.GetKey(index);
        }

        
        public TValue GetByIndex(int index)
        {
            return (TValue)_Items.GetByIndex(index);
        }

        /// <summary>
        /// The getter returns null for an absent key, which makes the cast throw if TValue is a
        /// value type. The setter adds or replaces without raising ItemAdded.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                return (TValue)_Items[key];
            }
            set
            {
                _Items[key] = value;
            }
        }

        public void Add(TKey key, TValue value)
        {
            // SortedList.Add throws on a null or duplicate key, and in that case no event is
            // raised.
            _Items.Add(key, value);

            IParentUserControl iParentControl = null;
            IChildUserControl iChildControl = value as IChildUserControl;
            if (iChildControl != null)
            {
                iParentControl = iChildControl.ParentUserControl;
            }
            if (ItemAdded != null)
            {
                // The event fires after insertion, so the index is the item's final sorted
                // position. For example, adding key 5 to keys 2 and 9 reports index 1. The sender
                // is the added value.
                ItemAdded(value, new ItemOperationEventArgs(_Items.IndexOfKey(key), iParentControl, false));
            }
        }

        public void Remove(TKey key)
        {
            // A key that is not present gives -1, and then the method does nothing.
            int i = _Items.IndexOfKey(key);
            IParentUserControl iParentControl = null;
            if (i >= 0)
            {
                if (_Items[key] is IChildUserControl)
                {
                    iParentControl = (_Items[key] as IChildUserControl).ParentUserControl;
                }

                // The event fires before removal, so handlers still see the item at index i.
                if (ItemRemoved != null)
                {
                    ItemRemoved(_Items[key], new ItemOperationEventArgs(i, iParentControl, true));
                }
                _Items.Remove(key);
            }
        }

        public IDictionaryEnumerator GetEnumerator()
        {
            return _Items.GetEnumerator();
        }

        public int IndexOfKey(TKey key)
        {
            return _Items.IndexOfKey(key);
        }

        #endregion Method

        #region ICloneable Members

        /// <summary>
        /// The copy holds the same value references. Its events start with no handlers, so the Add
        /// calls raise nothing.
        /// </summary>
        public object Clone()
        {
            try
            {
                CustomSortedList<TKey, TValue> clone = new CustomSortedList<TKey, TValue>(currentComparer);
                for (int count = 0; count < _Items.Count; count++)
                {
                    TKey key = (TKey)_Items.GetKey(count);
                    TValue value = (TValue)_Items.GetByIndex(count);
                    clone.Add(key, value);
                }
                return clone;
            }
            catch (Exception)
            {
            }
            // Any failure while copying, such as a failed cast, is swallowed, and null is returned
            // instead of a partial copy.
            return null;
        }

        #endregion ICloneable Members

        #region IDisposable Members

        public void Dispose()
        {
            if (_Items != null)
                _Items.Clear();
            // After Dispose every member but Dispose fails, because _Items is null.
            _Items = null;
            // This forces a full garbage collection on every Dispose call.
            GC.Collect();
        }

        #endregion IDisposable Members
    }
}
