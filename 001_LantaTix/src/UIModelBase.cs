/*
 * Base for view models with change notification. SetProperty writes a backing field only when the
 * value differs, runs an optional callback, then raises PropertyChanged. ModelChanged is a
 * separate, coarser event for telling listeners that the whole model changed. The event argument
 * types carry an optional handle and, for single items, the item and its position.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LantaTix
{
    public abstract class UIModelBase : INotifyPropertyChanged
    {
        private bool isBusy = false;

        protected UIModelBase() { }

        public bool IsBusy
        {
            get { return this.isBusy; }
            set { SetProperty(ref this.isBusy, value); }
        }

        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName]string propertyName = "", Action onChanged = null)
        {
            // Equal values return false with no callback and no event, so setting IsBusy to false
            // when it is already false raises nothing.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            // The callback runs after the field is written and before listeners are notified, so
            // it sees the new value and can update dependent values first.
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event EventHandler<ModelChangedEventArgs> ModelChanged;

        protected void OnModelChanged()
        {
            ModelChanged?.Invoke(this, new ModelChangedEventArgs());
        }
    }

    public class ModelChangedEventArgs : EventArgs
    {
        public ModelChangedEventArgs() { }

        // For lists that would benefit from deeper updating - pass along the item/property
        public ModelChangedEventArgs(string handle)
        {
            this.Handle = handle;
        }

        public string Handle { get; }
    }

    public class ItemChangedEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Chains to the full constructor with a null handle.
        /// </summary>
        public ItemChangedEventArgs(T item, int position) : this(item, null, position) { }

        public ItemChangedEventArgs(T item, string handle, int position)
        {
            this.Item = item;
            this.Handle = handle;
            this.Position = position;
        }

        public T Item { get; }
        public string Handle { get; }
        public int Position { get; }
    }
}
