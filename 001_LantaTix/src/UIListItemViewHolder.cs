/*
 * Binds one IUIListItem to a recycled row view and reports clicks by adapter position. Title, text
 * and both icons arrive as resource names and are resolved each time a row is bound; a null name
 * hides its view.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace LantaTix
{
    /// <summary>
    /// One menu row of the overview screens: icon, localized title and text, action icon; a
    /// SPACER row shows none of them.
    /// </summary>
    class UIListItemViewHolder : RecyclerView.ViewHolder, BaseRecycleViewAdapter<IUIListItem>.IUpdatableViewHolder
    {
        public static int Layout => Resource.Layout.item_ui_list;

        readonly Context context;
        readonly ImageView icon;
        readonly TextView title;
        readonly TextView text;
        readonly ImageView action;

        public UIListItemViewHolder(View itemView, Action<int> onClick, Context context) : base(itemView)
        {
            this.context = context;
            icon = itemView.FindViewById<ImageView>(Resource.Id.item_icon);
            title = itemView.FindViewById<TextView>(Resource.Id.item_title);
            text = itemView.FindViewById<TextView>(Resource.Id.item_subtitle);
            action = itemView.FindViewById<ImageView>(Resource.Id.item_action);

            itemView.Click += (sender, e) =>
            {
                // AdapterPosition is -1 while the row is detached or its position is pending, so
                // such clicks are dropped.
                if (AdapterPosition >= 0)
                {
                    onClick(AdapterPosition);
                }
            };
        }

        public void Update(IUIListItem item)
        {
            title.Text = Localize(item.UITitle);
            text.Text = Localize(item.UIText);
            UXUtils.SetVisible(title, item.UITitle != null);
            UXUtils.SetVisible(text, item.UIText != null);
            SetImage(icon, item.UIIcon);
            SetImage(action, item.UIAction);
            ItemView.Clickable = item.UIItemType != "SPACER";
        }

        string Localize(string name)
        {
            // A name with no string resource is shown as given; null gives empty text, and Update
            // then hides the view.
            return name == null ? "" : UXSupport.GetStringResource(context, name) ?? name;
        }

        void SetImage(ImageView view, string drawable)
        {
            if (drawable != null)
            {
                // Looked up by name; GetDrawableResourceId returns 0 when no drawable has that
                // name.
                view.SetImageResource(UXSupport.GetDrawableResourceId(context, drawable));
            }
            UXUtils.SetVisible(view, drawable != null);
        }
    }
}
