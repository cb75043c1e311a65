using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// An editable list of texts that always ends with an empty item to type a new value into.
    /// Once that item gets a value, a new empty item is appended, so blank values are part of the
    /// list and callers filter them.
    /// </summary>
    public sealed class GrowableObservableCollection : ObservableCollection<GrowableObservableCollection.Item>
    {
        public GrowableObservableCollection()
        {
            Add(new Item());
        }

        /// <summary>
        /// Raised when the text of an item is edited; the sender is the item.
        /// </summary>
        public event EventHandler ItemValueChanged;

        /// <summary>
        /// Adds a value before the trailing empty item.
        /// </summary>
        public void Add(string value)
        {
            Insert(Count - 1, new Item { Value = value });
        }

        /// <summary>
        /// Returns the texts of all items, the blank ones included.
        /// </summary>
        public IEnumerable<string> Values()
        {
            return this.Select(item => item.Value);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
            {
                item.PropertyChanged -= OnItemPropertyChanged;
            }

            base.ClearItems();
            Add(new Item());
        }

        protected override void InsertItem(int index, Item item)
        {
            item.PropertyChanged += OnItemPropertyChanged;
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].PropertyChanged -= OnItemPropertyChanged;
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, Item item)
        {
            this[index].PropertyChanged -= OnItemPropertyChanged;
            item.PropertyChanged += OnItemPropertyChanged;
            base.SetItem(index, item);
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ItemValueChanged?.Invoke(sender, EventArgs.Empty);

            // Typing into the trailing item makes room for the next one.
            if (sender == this[Count - 1] && !string.IsNullOrEmpty(((Item)sender).Value))
            {
                Add(new Item());
            }
        }

        /// <summary>
        /// One editable text of the list.
        /// </summary>
        public sealed class Item : INotifyPropertyChanged
        {
            private string _value = string.Empty;

            public event PropertyChangedEventHandler PropertyChanged;

            public string Value
            {
                get { return _value; }
                set
                {
                    if (_value != value)
                    {
                        _value = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
                    }
                }
            }
        }
    }
}
