/*
 * Wraps a SortedList so that each mutation raises CollectionChanged, plus PropertyChanged for
 * Count when the number of entries changes. Reads go straight to the inner list. Each mutating
 * member first calls CheckReentrancy, then changes the list, then passes two event args to
 * OnCollectionChanged: one carrying key-value pairs and a matching one carrying only the value.
 * The value args go to an ObservableValues view over the same list, so Values reports changes at
 * the same positions as the dictionary. A counter in CollectionChangedMonitor refuses mutations
 * while those events are being dispatched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Dictionary kept in the order given by Comparer. Indexes in Add events are the entry's sorted
    /// position after insertion. Indexes in Remove events are its position before removal.
    /// </summary>
    [DebuggerDisplay("Count = {Count}")]
    [DebuggerTypeProxy(typeof(DictionaryDebugView<,>))]
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
        Justification = "_monitor is not really a resource")]
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix",
        Justification = "Naming is consistent with SortedList")]
    public class ObservableSortedList<TKey, TValue> : IDictionary<TKey, TValue>, IDictionary,
        INotifyCollectionChanged, INotifyPropertyChanged, IReadOnlyDictionary<TKey, TValue>
    {
        /// <summary>
        /// Holds all data. _values wraps this same instance rather than a copy, so the view always
        /// sees the current contents.
        /// </summary>
        private readonly SortedList<TKey, TValue> _list;
        /// <summary>
        /// Counts active event dispatches. It is non-zero only while OnCollectionChanged is running
        /// handlers.
        /// </summary>
        private readonly CollectionChangedMonitor _monitor;
        /// <summary>
        /// Exposed through Values. It receives the value-only event args from OnCollectionChanged.
        /// </summary>
        private readonly ObservableValues _values;

        /// <summary>
        /// Every constructor builds the same three fields and differs only in how the SortedList is
        /// created. A new constructor must also create _monitor and _values, because
        /// CheckReentrancy and OnCollectionChanged dereference them.
        /// </summary>
        public ObservableSortedList()
        {
            _list = new SortedList<TKey, TValue>();
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        public ObservableSortedList(int capacity)
        {
            _list = new SortedList<TKey, TValue>(capacity);
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        public ObservableSortedList(IComparer<TKey> comparer)
        {
            _list = new SortedList<TKey, TValue>(comparer);
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        /// <summary>
        /// SortedList copies and sorts the given entries. This initial content raises no events,
        /// since no handler can be attached yet.
        /// </summary>
        public ObservableSortedList(IDictionary<TKey, TValue> dictionary)
        {
            _list = new SortedList<TKey, TValue>(dictionary);
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        public ObservableSortedList(int capacity, IComparer<TKey> comparer)
        {
            _list = new SortedList<TKey, TValue>(capacity, comparer);
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        public ObservableSortedList(IDictionary<TKey, TValue> dictionary, IComparer<TKey> comparer)
        {
            _list = new SortedList<TKey, TValue>(dictionary, comparer);
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        /// <summary>
        /// Resizing storage leaves the contents unchanged, so no events are raised. SortedList
        /// rejects a capacity smaller than Count.
        /// </summary>
        public int Capacity
        {
            get { return _list.Capacity; }
            set { _list.Capacity = value; }
        }

        public IComparer<TKey> Comparer
        {
            get { return _list.Comparer; }
        }

        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>
        /// Inserts or overwrites. A new key produces an Add event and a Count change. An existing
        /// key produces a Replace event at the same index, and Count stays the same.
        /// </summary>
        public TValue this[TKey key]
        {
            get { return _list[key]; }
            set
            {
                // Checked before anything changes, so a CollectionChanged handler cannot alter the
                // list from inside a notification.
                CheckReentrancy();
                TValue oldValue = default(TValue);
                // The position is read before assignment. A non-negative index means the key
                // already exists and its old value must be captured for the Replace event;
                // SortedList returns a negative number for a missing key.
                int index = _list.IndexOfKey(key);
                if (index >= 0)
                {
                    oldValue = _list.Values[index];
                }
                _list[key] = value;
                var item = new KeyValuePair<TKey, TValue>(key, value);

                if (index < 0)
                {
                    // For a new key, the index is looked up again after insertion to get its
                    // sorted position. Example: with keys 1 and 3, setting key 2 gives -1 before
                    // the assignment and 1 after, so the Add event reports index 1.
                    index = _list.IndexOfKey(key);
                    OnCollectionChanged(
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                            item,
                            index),
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                            value,
                            index));
                    // Only the insertion branch changes Count, so the Replace branch below sends
                    // no PropertyChanged.
                    OnPropertyChanged("Count");
                }
                else
                {
                    // The Replace events carry the old pair and old value captured before
                    // assignment. The index is unchanged because the key keeps its place.
                    var oldItem = new KeyValuePair<TKey, TValue>(key, oldValue);
                    OnCollectionChanged(
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                            item,
                            oldItem,
                            index),
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                            value,
                            oldValue,
                            index));
                }
            }
        }

        /// <summary>
        /// Live sorted key list of the inner SortedList. It is read-only, so keys change only
        /// through this class and its events.
        /// </summary>
        public IList<TKey> Keys
        {
            get { return _list.Keys; }
        }

        /// <summary>
        /// Returns the observable view rather than the SortedList value list, so value listeners
        /// get notifications whose indexes line up with the keys.
        /// </summary>
        public IObservableList<TValue> Values
        {
            get { return _values; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        bool IDictionary.IsFixedSize
        {
            get { return ((IDictionary)_list).IsFixedSize; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
        {
            get { return ((ICollection<KeyValuePair<TKey, TValue>>)_list).IsReadOnly; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        bool IDictionary.IsReadOnly
        {
            get { return ((IDictionary)_list).IsReadOnly; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        bool ICollection.IsSynchronized
        {
            get { return ((ICollection)_list).IsSynchronized; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        object IDictionary.this[object key]
        {
            get { return ((IDictionary)_list)[key]; }
            set
            {
                if (key == null) throw new ArgumentNullException("key");
                // The nested try blocks tell which cast failed. A bad key cast reaches the outer
                // catch and a bad value cast reaches the inner one, and each becomes an
                // ArgumentException naming that parameter. The inner ArgumentException is not an
                // InvalidCastException, so the outer catch lets it pass through.
                try
                {
                    var tempKey = (TKey)key;
                    try
                    {
                        this[tempKey] = (TValue)value;
                    }
                    catch (InvalidCastException)
                    {
                        throw new ArgumentException("Wrong value type for this dictionary", "value");
                    }
                }
                catch (InvalidCastException)
                {
                    throw new ArgumentException("Wrong key type for this dictionary", "key");
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        ICollection IDictionary.Keys
        {
            get { return ((IDictionary)_list).Keys; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        ICollection<TKey> IDictionary<TKey, TValue>.Keys
        {
            get { return ((IDictionary<TKey, TValue>)_list).Keys; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys
        {
            get { return ((IReadOnlyDictionary<TKey, TValue>)_list).Keys; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        object ICollection.SyncRoot
        {
            get { return ((ICollection)_list).SyncRoot; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        ICollection IDictionary.Values
        {
            // This view and the generic and read-only Values views below come straight from
            // SortedList, not from _values. Changes seen through them come with no value events of
            // their own.
            get { return ((IDictionary)_list).Values; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        ICollection<TValue> IDictionary<TKey, TValue>.Values
        {
            get { return ((IDictionary<TKey, TValue>)_list).Values; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values
        {
            get { return ((IReadOnlyDictionary<TKey, TValue>)_list).Values; }
        }

        /// <summary>
        /// Items in these events are KeyValuePair instances. Handlers run while reentrancy is
        /// blocked, so they cannot mutate this collection.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Raised only for Count, and always after the matching CollectionChanged event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Inserts a key that must not already exist, then reports an Add at its sorted position.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            CheckReentrancy();
            // SortedList throws on a duplicate or null key before anything is reported, so a
            // failed add raises no event.
            _list.Add(key, value);
            var item = new KeyValuePair<TKey, TValue>(key, value);
            // Read after insertion, so it is the entry's sorted position. Example: adding 5 to
            // keys 2 and 8 gives index 1.
            var index = _list.IndexOfKey(key);

            OnCollectionChanged(
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                    item,
                    index),
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                    value,
                    index));
            OnPropertyChanged("Count");
        }

        /// <summary>
        /// Empties the list and reports a single Reset rather than one Remove per entry.
        /// </summary>
        public void Clear()
        {
            CheckReentrancy();
            _list.Clear();
            // One Reset args object is shared by the pair and value listeners, since Reset carries
            // no items or indexes.
            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            OnCollectionChanged(e, e);
            OnPropertyChanged("Count");
        }

        public bool ContainsKey(TKey key)
        {
            return _list.ContainsKey(key);
        }

        public bool ContainsValue(TValue value)
        {
            return _list.ContainsValue(value);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public int IndexOfKey(TKey key)
        {
            return _list.IndexOfKey(key);
        }

        public int IndexOfValue(TValue value)
        {
            return _list.IndexOfValue(value);
        }

        /// <summary>
        /// Returns false with no event when the key is absent.
        /// </summary>
        public bool Remove(TKey key)
        {
            CheckReentrancy();
            // The index and value are captured before RemoveAt, because the Remove events must
            // report the entry's former position and value.
            var index = _list.IndexOfKey(key);
            if (index < 0)
            {
                return false;
            }
            var value = _list.Values[index];

            var item = new KeyValuePair<TKey, TValue>(key, value);
            _list.RemoveAt(index);

            OnCollectionChanged(
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                    item,
                    index),
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                    value,
                    index));
            OnPropertyChanged("Count");
            return true;
        }

        /// <summary>
        /// An out-of-range index throws from the Keys lookup before the list changes, so no event
        /// is raised.
        /// </summary>
        public void RemoveAt(int index)
        {
            CheckReentrancy();
            var key = _list.Keys[index];
            var value = _list.Values[index];

            var item = new KeyValuePair<TKey, TValue>(key, value);

            _list.RemoveAt(index);

            OnCollectionChanged(
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                    item,
                    index),
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                    value,
                    index));
            OnPropertyChanged("Count");
        }

        /// <summary>
        /// Only storage shrinks, and the contents stay the same, so no events are raised.
        /// </summary>
        public void TrimExcess()
        {
            _list.TrimExcess();
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _list.TryGetValue(key, out value);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            // Routes through Add, so pair-based adds raise the same events and fail on duplicates
            // the same way.
            Add(item.Key, item.Value);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        void IDictionary.Add(object key, object value)
        {
            // Same rules as the non-generic indexer setter: null is rejected, and each cast
            // failure is reported against its own parameter.
            if (key == null) throw new ArgumentNullException("key");
            try
            {
                var tempKey = (TKey)key;
                try
                {
                    Add(tempKey, (TValue)value);
                }
                catch (InvalidCastException)
                {
                    throw new ArgumentException("Wrong value type for this dictionary", "value");
                }
            }
            catch (InvalidCastException)
            {
                throw new ArgumentException("Wrong key type for this dictionary", "key");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            return ((ICollection<KeyValuePair<TKey, TValue>>)_list).Contains(item);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        bool IDictionary.Contains(object key)
        {
            return ((IDictionary)_list).Contains(key);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)_list).CopyTo(array, arrayIndex);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)_list).CopyTo(array, index);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            return ((IDictionary)_list).GetEnumerator();
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes only when both the key and the stored value match. A present key with a
            // different value returns false and raises nothing.
            CheckReentrancy();
            var index = _list.IndexOfKey(item.Key);
            if (index < 0)
            {
                return false;
            }
            var value = _list.Values[index];
            // Uses default equality for TValue, not the key comparer.
            if (!EqualityComparer<TValue>.Default.Equals(item.Value, value))
            {
                return false;
            }

            _list.RemoveAt(index);

            // The event reports the caller's item, which equals the stored pair under the check
            // above.
            OnCollectionChanged(
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                    item,
                    index),
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                    item.Value,
                    index));
            OnPropertyChanged("Count");
            return true;
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = ".NET collection API...")]
        void IDictionary.Remove(object key)
        {
            // Keys that are null or not a TKey are ignored silently, whereas the non-generic Add
            // and indexer throw for them.
            if (key is TKey) Remove((TKey)key);
        }

        /// <summary>
        /// Returns the monitor itself. Disposing the returned object decrements the counter, so it
        /// must be used in a using block, or the collection stays locked.
        /// </summary>
        protected IDisposable BlockReentrancy()
        {
            return _monitor.Enter();
        }

        /// <summary>
        /// Throws whenever it is called inside a CollectionChanged dispatch, which stops a handler
        /// from mutating the list while later handlers are still processing the same event.
        /// </summary>
        protected void CheckReentrancy()
        {
            if (_monitor.IsBusy)
            {
                throw new InvalidOperationException("Cannot modify " + GetType().Name + " during CollectionChanged event");
            }
        }

        /// <summary>
        /// Raises the pair event to CollectionChanged subscribers and then the value event to
        /// Values subscribers, both inside one reentrancy block. The using block releases the
        /// counter even if a handler throws; in that case the Values event is skipped.
        /// </summary>
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e,
                                                   NotifyCollectionChangedEventArgs valueArgs)
        {
            using (this.BlockReentrancy())
            {
                // The delegate is copied to a local, so an unsubscribe between the null check and
                // the call cannot lead to invoking null.
                var handler = this.CollectionChanged;
                if (handler != null) handler(this, e);
                _values.OnCollectionChanged(valueArgs);
            }
        }

        /// <summary>
        /// Runs outside BlockReentrancy, so CheckReentrancy does not stop PropertyChanged handlers
        /// from mutating the list.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A counter rather than a flag, so nested Enter calls each need their own Dispose. The
        /// collection counts as busy until the last one is released.
        /// </summary>
        private class CollectionChangedMonitor : IDisposable
        {
            private int _count;

            public bool IsBusy
            {
                get { return _count > 0; }
            }

            /// <summary>
            /// Returns itself, so each Enter result must be disposed exactly once to keep the count
            /// balanced.
            /// </summary>
            public IDisposable Enter()
            {
                _count++;
                return this;
            }

            void IDisposable.Dispose()
            {
                _count--;
            }
        }

        /// <summary>
        /// Read-only list of values in key order, backed by the outer SortedList. Members that
        /// would change contents throw NotSupportedException. Its CollectionChanged fires only when
        /// the outer class calls OnCollectionChanged.
        /// </summary>
        private class ObservableValues : IObservableList<TValue>
        {
            private readonly SortedList<TKey, TValue> _list;

            public ObservableValues(SortedList<TKey, TValue> list)
            {
                _list = list;
            }

            public TValue this[int index]
            {
                get { return _list.Values[index]; }
                // Values change only through the dictionary, so writes by index are refused.
                set { throw new NotSupportedException(); }
            }

            public event NotifyCollectionChangedEventHandler CollectionChanged;

            public int Count
            {
                get
                {
                    return _list.Count;
                }
            }

            public bool IsReadOnly
            {
                get
                {
                    return true;
                }
            }

            public void Add(TValue item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(TValue item)
            {
                return _list.ContainsValue(item);
            }

            public void CopyTo(TValue[] array, int arrayIndex)
            {
                _list.Values.CopyTo(array, arrayIndex);
            }

            public IEnumerator<TValue> GetEnumerator()
            {
                return _list.Values.GetEnumerator();
            }

            /// <summary>
            /// Values need not be unique, so this gives the first position holding an equal value.
            /// </summary>
            public int IndexOf(TValue item)
            {
                return _list.IndexOfValue(item);
            }

            public void Insert(int index, TValue item)
            {
                throw new NotSupportedException();
            }

            public bool Remove(TValue item)
            {
                throw new NotSupportedException();
            }

            public void RemoveAt(int index)
            {
                throw new NotSupportedException();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// Called by the outer OnCollectionChanged with value-only args whose indexes match the
            /// dictionary event.
            /// </summary>
            public void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
            {
                var handler = this.CollectionChanged;
                if (handler != null) handler(this, e);
            }
        }
    }

    /// <summary>
    /// Sorted set in which each item is stored as both key and value. Keys and Values therefore
    /// hold the same sequence, and every value event mirrors the pair event.
    /// </summary>
    [DebuggerDisplay("Count = {Count}")]
    [DebuggerTypeProxy(typeof(DictionaryDebugView<,>))]
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix",
        Justification = "Naming is consistent with SortedList")]
    public class ObservableSortedList<T> : ObservableSortedList<T, T>
    {
        public ObservableSortedList()
            : base()
        {
        }

        public ObservableSortedList(int capacity)
            : base(capacity)
        {
        }

        public ObservableSortedList(IComparer<T> comparer)
            : base(comparer)
        {
        }

        /// <summary>
        /// ToDictionary maps each item to itself and throws ArgumentException on duplicate items,
        /// so the input must be distinct.
        /// </summary>
        public ObservableSortedList(IEnumerable<T> list)
            : base(list.ToDictionary(i => i))
        {
        }

        public ObservableSortedList(int capacity, IComparer<T> comparer)
            : base(capacity, comparer)
        {
        }

        /// <summary>
        /// ToDictionary checks distinctness with default equality before SortedList applies
        /// comparer. Items that comparer treats as equal but default equality does not make the
        /// SortedList construction throw.
        /// </summary>
        public ObservableSortedList(IEnumerable<T> list, IComparer<T> comparer)
            : base(list.ToDictionary(i => i), comparer)
        {
        }

        /// <summary>
        /// Returns the item at a sorted position. It is read-only because positions follow the
        /// comparer.
        /// </summary>
        public T this[int index]
        {
            get { return Keys[index]; }
        }

        public void Add(T item)
        {
            // Adding an item that is already present throws, as the base Add does.
            this.Add(item, item);
        }

        public bool Contains(T item)
        {
            return this.ContainsKey(item);
        }

        public int IndexOf(T item)
        {
            return this.IndexOfKey(item);
        }
    }

    /// <summary>
    /// Debugger proxy that shows the entries as an array snapshot taken at inspection time.
    /// RootHidden lists the elements directly instead of under an Items node.
    /// </summary>
    internal class DictionaryDebugView<TKey, TValue>
    {
        private readonly IDictionary<TKey, TValue> _list;

        public DictionaryDebugView(IDictionary<TKey, TValue> list)
        {
            _list = list;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public KeyValuePair<TKey, TValue>[] Items
        {
            get
            {
                return _list.ToArray();
            }
        }
    }
}
