/*
 * Shows the settings menu as a RecyclerView list built from Menu.GetSettingsItems, with the
 * version item's text set to the package version name and build code. UpdateUI rebuilds the list
 * and adapter; it runs from SetupUI during OnCreate and again on every OnResume. The adapter picks
 * one of two row layouts by HasText and sends row clicks back to ItemClick, which opens the logout
 * or privacy policy screen. The toolbar home button closes the activity.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using Android.Views;
using Android.Widget;
using LantaTix.Common;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Activity(ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, Theme = "@style/LantaTix")]
    public class SettingsActivity : AppCompatActivity
    {
        private RecyclerView list;
        private RecyclerView.Adapter adapter;
        private LinearLayoutManager layoutManager;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_settings);
            this.Title = Resources.GetString(Resource.String.activity_settings_title);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);

            SetupUI();
        }

        protected override void OnResume()
        {
            base.OnResume();
            UpdateUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// The layout manager is created first because the divider takes its orientation from it.
        /// </summary>
        private void SetupUI()
        {
            layoutManager = new LinearLayoutManager(this);
            list = FindViewById<RecyclerView>(Resource.Id.menu);
            list.HasFixedSize = true;
            list.SetLayoutManager(layoutManager);
            list.AddItemDecoration(new DividerItemDecoration(this, layoutManager.Orientation));
            UpdateUI();
        }



        /// <summary>
        /// Builds a new item array and adapter on each call, so the list is regenerated from the
        /// settings items every time the activity resumes.
        /// </summary>
        private void UpdateUI()
        {
            using (var platform = new Platform(this))
            {
                // The version text is the version name followed by the build code in parentheses;
                // PackageManager is queried once for each part.
                LantaTix.Common.Menu.Item[] items = LantaTix.Common.Menu.GetSettingsItems(platform).ToArray();
                // Single throws unless exactly one item has Id ItemVersion.
                items.Single(x => x.Id == LantaTix.Common.Menu.ItemVersion).Text = string.Format("{0} (build: {1})", PackageManager.GetPackageInfo(PackageName, 0).VersionName, PackageManager.GetPackageInfo(PackageName, 0).VersionCode);

                adapter = new MenuAdapter(this, items);
            }
            list.SetAdapter(adapter);
        }

        /// <summary>
        /// Only the logout and privacy policy items open a screen; other ids do nothing.
        /// </summary>
        private void ItemClick(LantaTix.Common.Menu.Item item)
        {
            switch (item.Id)
            {
                case LantaTix.Common.Menu.ItemLogout:
                    StartActivity(new Intent(this, typeof(LogoutActivity)));
                    break;
                case LantaTix.Common.Menu.ItemPrivacyPolicy:
                    StartActivity(new Intent(this, typeof(PrivacyPolicyActivity)));
                    break;
                default:
                    break;
            }
        }


        // Adapter
        private class MenuAdapter : RecyclerView.Adapter
        {
            private const int VIEW_TYPE_ITEM = 0;
            private const int VIEW_TYPE_ITEM_WITH_TEXT = 1;

            private readonly SettingsActivity activity;
            private readonly LantaTix.Common.Menu.Item[] items;

            public MenuAdapter(SettingsActivity activity, LantaTix.Common.Menu.Item[] items)
            {
                this.activity = activity;
                this.items = items;
            }

            public override int ItemCount { get { return items.Length; } }

            /// <summary>
            /// The view type decides which row layout OnCreateViewHolder inflates:
            /// row_settings_item2 for items with HasText, row_settings_item1 otherwise.
            /// </summary>
            public override int GetItemViewType(int position)
            {
                return (items[position].HasText) ? VIEW_TYPE_ITEM_WITH_TEXT : VIEW_TYPE_ITEM;
            }

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                View view;

                if (viewType == VIEW_TYPE_ITEM)
                {
                    view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.row_settings_item1, parent, false);
                }
                else
                {
                    view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.row_settings_item2, parent, false);
                }

                // The position is looked up when the click happens, so a recycled view resolves to
                // the item it currently shows.
                view.Click += (sender, e) =>
                {
                    activity.ItemClick(items[activity.list.GetChildAdapterPosition(view)]);
                };

                return new ItemViewHolder(view);
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                // Holders of any other type are left unbound.
                if (holder is ItemViewHolder h)
                {
                    h.Update(activity, items[position], (items.Length == position));
                }
            }
        }

        private class ItemViewHolder : RecyclerView.ViewHolder
        {
            private readonly TextView title;
            private readonly TextView text;

            /// <summary>
            /// text is null when the inflated row layout has no view with that id, which is why
            /// Update checks it before setting item.Text.
            /// </summary>
            public ItemViewHolder(View itemView) : base(itemView)
            {
                title = itemView.FindViewById<TextView>(Resource.Id.title);
                text = itemView.FindViewById<TextView>(Resource.Id.text);
            }

            public void Update(Context context, LantaTix.Common.Menu.Item item, bool isLast)
            {
                title.Text = item.Title;

                if (text != null) { text.Text = item.Text ?? ""; }
            }
        }
    }
}
