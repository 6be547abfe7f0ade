/*
 * A generic RecyclerView adapter base that turns view-holder callbacks, given as a position plus
 * an optional payload, into typed click, long-click and touch events. Subclasses supply GetItem.
 * The protected OnClick, OnLongClick and OnTouch helpers look up the item at that position and
 * raise the matching event with a fresh args object. Handlers receive the item, its position and
 * the payload, which is null for the overloads that take no data.
 */
using System;
using AndroidX.RecyclerView.Widget;
using Android.Views;

namespace LantaTix
{
    /// <summary>
    /// Base adapter for recycle view
    /// </summary>
    public abstract class BaseRecycleViewAdapter<TItem> : RecyclerView.Adapter
	{
        /// <summary>
        /// Every raise helper calls this, so the position a view holder reports must be valid in
        /// the subclass's current data.
        /// </summary>
        public abstract TItem GetItem (int position);

		/// <summary>
		/// Holders that implement this receive their bound item through Update; a subclass decides
		/// whether to use it when binding.
		/// </summary>
		public interface IUpdatableViewHolder {
            void Update (TItem item);
        }

        public event EventHandler<RecyclerTouchEventArgs<TItem>> ItemTouch;

        public event EventHandler<RecyclerClickEventArgs<TItem>> ItemClick;

        public event EventHandler<RecyclerClickEventArgs<TItem>> ItemLongClick;

		protected BaseRecycleViewAdapter()
		{
		}

        protected void OnClick (int position)
        {
            // The null-conditional invoke skips the whole call, including building the args and
            // calling GetItem, when nobody has subscribed.
            ItemClick?.Invoke (this, new RecyclerClickEventArgs<TItem> (GetItem (position), position, null));
        }

        protected void OnClick (int position, object data)
        {
            ItemClick?.Invoke (this, new RecyclerClickEventArgs<TItem> (GetItem (position), position, data));
        }

        protected void OnLongClick (int position)
        {
            ItemLongClick?.Invoke (this, new RecyclerClickEventArgs<TItem> (GetItem (position), position, null));
        }

        protected void OnLongClick (int position, object data)
        {
            ItemLongClick?.Invoke (this, new RecyclerClickEventArgs<TItem> (GetItem (position), position, data));
        }

        /// <summary>
        /// The down or up flag is passed through unchanged for handlers to tell a press from a
        /// release.
        /// </summary>
        protected void OnTouch (int position, bool isDown)
        {
            ItemTouch?.Invoke (this, new RecyclerTouchEventArgs<TItem> (GetItem (position), position, isDown, null));
        }

        protected void OnTouch (int position, bool isDown, object data)
        {
            ItemTouch?.Invoke (this, new RecyclerTouchEventArgs<TItem> (GetItem (position), position, isDown, data));
        }
    }

    /// <summary>
    /// Item is captured when the event is raised, together with its position and the optional
    /// caller-supplied payload.
    /// </summary>
    public class RecyclerClickEventArgs<TItem> : EventArgs
    {
        public RecyclerClickEventArgs (TItem item, int position, object data)
        {
            this.Item = item;
            this.Position = position;
            this.Data = data;
        }

        public TItem Item { get; }

        public int Position { get; }

        public object Data { get; }
    }

    public class RecyclerTouchEventArgs<TItem> : EventArgs
    {
        public RecyclerTouchEventArgs (TItem item, int position, bool isDown, object data)
        {
            this.Item = item;
            this.Position = position;
            this.IsDown = isDown;
            this.Data = data;
        }

        public TItem Item { get; }

        public int Position { get; }

        public bool IsDown { get; }

        public object Data { get; }
    }
}
