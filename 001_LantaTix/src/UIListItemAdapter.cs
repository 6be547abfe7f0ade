/*
 * Binds an IUIListItemViewModel to a RecyclerView. The count and the items are read live from the
 * model's Items, and every ModelChanged triggers a full NotifyDataSetChanged. Each row is a
 * UIListItemViewHolder handed base.OnClick, so row taps surface as the base class's ItemClick
 * event carrying the model item.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Object = Java.Lang.Object;
using String = Java.Lang.String;
using AndroidX.RecyclerView.Widget;

namespace LantaTix
{
	class UIListItemAdapter : BaseRecycleViewAdapter<IUIListItem>
	{
        IUIListItemViewModel listViewModel;
        Context context;

        public UIListItemAdapter(Context context, IUIListItemViewModel listViewModel)
        {
            this.context = context;
            this.listViewModel = listViewModel;
            // A full refresh is used because the model may replace Items wholesale, so item-level
            // change notifications would not apply.
            listViewModel.ModelChanged += (sender, e) => NotifyDataSetChanged();
        }

        public override IUIListItem GetItem (int position)
        {
            return listViewModel.Items[position];
        }

        public override int ItemCount => listViewModel.Items.Count;

        /// <summary>
        /// Holders that do not implement IUpdatableViewHolder are left unbound.
        /// </summary>
        public override void OnBindViewHolder (RecyclerView.ViewHolder holder, int position)
        {
            (holder as IUpdatableViewHolder)?.Update (listViewModel.Items[position]);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder (ViewGroup parent, int viewType)
        {
            // attachToRoot is false because RecyclerView attaches the row itself.
            var itemView = LayoutInflater.From (parent.Context).Inflate (UIListItemViewHolder.Layout, parent, false);
            // viewType is ignored, so every row uses the same holder and layout.
            return new UIListItemViewHolder (itemView, base.OnClick, context);
        }
    }
}
