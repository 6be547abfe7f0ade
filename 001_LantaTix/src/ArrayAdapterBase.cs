/*
 * Holds a fixed array of items for an Android list adapter. Each item's position doubles as its
 * id, and Update swaps in a new array and tells attached views to refresh. Subclasses supply
 * GetView and use Context to inflate their rows.
 */
using System;

using Android.App;
using Android.Views;
using Android.Widget;

using AndroidX.Fragment.App;

namespace LantaTix
{
    public abstract class ArrayAdapterBase<T> :
        BaseAdapter<T>
    {
        readonly Activity mContext;
        T[] mItems;

        protected ArrayAdapterBase(Activity context, T[] items)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            mContext = context;
            // A null array becomes an empty one, so Count is 0 and the indexer is never reached
            // through null.
            mItems = items ?? new T[0];
        }

        protected Activity Context
        {
            get { return mContext; }
        }

        public override T this[int position]
        {
            get { return mItems[position]; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override int Count
        {
            get { return mItems.Length; }
        }

        /// <summary>
        /// Unlike the constructor, Update rejects null rather than treating it as empty.
        /// NotifyDataSetChanged then makes the list ask for its rows again.
        /// </summary>
        public void Update(T[] items)
        {
            if (items == null)
                throw new ArgumentNullException("items");

            mItems = items;

            NotifyDataSetChanged();
        }
    }
}
