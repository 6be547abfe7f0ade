/*
 * Builds the main navigation menu as a list whose first row is a user header and whose remaining
 * rows are menu items. Every item row is shifted by one position because of the header. Item rows
 * start the matching activity. The header shows either the signed-in user with a share button or
 * login and register buttons, depending on the stored configuration. Update rebuilds the adapter
 * so the list reflects a changed item set or login state.
 */
using System;
using System.Linq;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using LantaTix.Common;
using Square.Picasso;

namespace LantaTix
{
	public class MenuFragment : Android.Support.V4.App.Fragment
	{
		public const string TAG = "MENU";

		Android.Support.V7.Widget.RecyclerView list;

		Android.Support.V7.Widget.RecyclerView.Adapter adapter;

		Android.Support.V7.Widget.LinearLayoutManager layoutManager;

		public override Android.Views.View OnCreateView (Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
		{
			var view = inflater.Inflate (Resource.Layout.listview, container, false);
			using (var platform = new Platform (this.Activity)) {
				adapter = new MenuAdapter (this, Menu.GetMainItems (platform).ToArray ());
			}

			layoutManager = new LinearLayoutManager (this.Activity);
			list = view.FindViewById<RecyclerView> (Resource.Id.recycler_view);
			list.HasFixedSize = true;
			list.SetLayoutManager (layoutManager);
			list.SetAdapter (adapter);
			list.AddItemDecoration (new DividerItemDecoration (this.Activity, layoutManager.Orientation));

			return view;
		}

		/// <summary>
		/// Calling this before OnCreateView would fail, because list is null until then.
		/// </summary>
		public void Update ()
		{
			using (var platform = new Platform (this.Activity)) {
				adapter = new MenuAdapter (this, Menu.GetMainItems (platform).ToArray ());
			}
			list.SetAdapter (adapter);
		}

		/// <summary>
		/// Ids without a case are ignored.
		/// </summary>
		void ItemClick (Menu.Item item)
		{
			switch (item.Id) {
			case Menu.ItemNews:
				this.Activity.StartActivity (new Android.Content.Intent (this.Activity, typeof (NewsActivity)));
				break;
			case Menu.ItemProducts:
				this.Activity.StartActivity (new Android.Content.Intent (this.Activity, typeof (ProductsActivity)));
				break;
			case Menu.ItemConfigure:
				this.Activity.StartActivity (new Android.Content.Intent (this.Activity, typeof (DevicesActivity)));
				break;
			case Menu.ItemLogout:
				this.Activity.StartActivity (new Android.Content.Intent (this.Activity, typeof (LogoutActivity)));
				break;
			}
		}

		class MenuAdapter : Android.Support.V7.Widget.RecyclerView.Adapter
		{
			const int VIEW_TYPE_ITEM = 0;

			const int VIEW_TYPE_HEADER = 1;

			readonly MenuFragment fragment;

			readonly Menu.Item[] items;

			public MenuAdapter (MenuFragment fragment, Menu.Item[] items)
			{
				this.fragment = fragment;
				this.items = items;
			}

			public override int ItemCount {
				// The extra row is the header at position 0.
				get { return items.Length + 1; }
			}

			public override int GetItemViewType (int position)
			{
				if (position == 0) {
					return VIEW_TYPE_HEADER;
				} else {
					return VIEW_TYPE_ITEM;
				}
			}

			public override Android.Support.V7.Widget.RecyclerView.ViewHolder OnCreateViewHolder (Android.Views.ViewGroup parent, int viewType)
			{
				if (viewType == VIEW_TYPE_HEADER) {
					var view = LayoutInflater.From (parent.Context).Inflate (Resource.Layout.menu_header, parent, false);
					return new HeaderViewHolder (view, (Android.Support.V7.App.AppCompatActivity)fragment.Activity);
				} else {
					var view = LayoutInflater.From (parent.Context).Inflate (Resource.Layout.menu_item, parent, false);
					view.Click += (object sender, EventArgs e) => {
						// Adapter position 1 is the first menu item, so subtracting 1 gives
						// items[0].
						fragment.ItemClick (items [fragment.list.GetChildAdapterPosition (view) - 1]);
					};
					return new ItemViewHolder (view);
				}
			}

			public override void OnBindViewHolder (Android.Support.V7.Widget.RecyclerView.ViewHolder holder, int position)
			{
				var viewHolder = holder as ItemViewHolder;
				if (viewHolder != null) {
					// Item rows use position - 1 for the same reason; isLast is true for the final
					// row, where position equals items.Length.
					viewHolder.Update (fragment.Activity, items [position - 1], items.Length == position);
				}
				var viewHeader = holder as HeaderViewHolder;
				if (viewHeader != null) {
					// Passes null when no configuration exists, which shows the login state.
					viewHeader.Update ((LanviVex.HasConfiguration) ? LanviVex.Configuration : null);
				}
			}
		}

		class HeaderViewHolder : Android.Support.V7.Widget.RecyclerView.ViewHolder
		{
			readonly Android.Support.V7.App.AppCompatActivity activity;

			readonly View headerUser;

			readonly View headerLogin;

			readonly TextView username;

			readonly TextView code;

			public HeaderViewHolder (View itemView, Android.Support.V7.App.AppCompatActivity activity) : base (itemView)
			{
				this.activity = activity;
				headerUser = this.ItemView.FindViewById (Resource.Id.header_user);
				headerLogin = this.ItemView.FindViewById (Resource.Id.header_login);
				username = this.ItemView.FindViewById<TextView> (Resource.Id.username);
				code = this.ItemView.FindViewById<TextView> (Resource.Id.code);
				var shareButton = this.ItemView.FindViewById<ImageButton> (Resource.Id.share);
				shareButton.Click += HandleShareClick;
				var loginButton = this.ItemView.FindViewById<Button> (Resource.Id.login);
				loginButton.Click += HandleLoginClick;
				var registerButton = this.ItemView.FindViewById<Button> (Resource.Id.register);
				registerButton.Click += HandleRegisterClick;
			}

			public void Update (Configuration cfg)
			{
				// A configuration without a mobile token counts as signed out.
				if (cfg != null && cfg.MobileToken != null) {
					headerUser.Visibility = ViewStates.Visible;
					headerLogin.Visibility = ViewStates.Gone;
					var fullName = cfg.UserGivenName + " " + cfg.UserLastName;
					// When both names are empty the joined string is a single space, which trims
					// to nothing, so the email is shown instead.
					username.Text = String.IsNullOrWhiteSpace (fullName.Trim ()) ? cfg.UserEmail : fullName;
					code.Text = String.Format (this.ItemView.Context.Resources.GetString (Resource.String.user_menu), cfg.UserSharingCode);
				} else {
					headerUser.Visibility = ViewStates.Gone;
					headerLogin.Visibility = ViewStates.Visible;
				}
			}

			void HandleShareClick (object sender, EventArgs e)
			{
				// Shares the text already shown in code, which is the user_menu format applied to
				// the sharing code.
				var shareText = String.Format (activity.Resources.GetString (Resource.String.header_share_body), code.Text);
				var shareIntent = new Android.Content.Intent (Android.Content.Intent.ActionSend);
				shareIntent.SetType ("text/plain");
				shareIntent.PutExtra (Android.Content.Intent.ExtraText, shareText);
				// The chooser opens only if some installed app can handle plain-text ACTION_SEND.
				if (shareIntent.ResolveActivity (activity.PackageManager) != null) {
					var chooserIntent = Android.Content.Intent.CreateChooser (shareIntent, activity.Resources.GetString (Resource.String.header_share));
					activity.StartActivity (chooserIntent);
				}
			}

			void HandleLoginClick (object sender, EventArgs e)
			{
				this.activity.StartActivity (new Android.Content.Intent (this.activity, typeof (LoginActivity)));
			}

			void HandleRegisterClick (object sender, EventArgs e)
			{
				var dialog = new AccessChooserFragment ();
				dialog.Show (this.activity.SupportFragmentManager, "ACCESS");
			}
		}

		class ItemViewHolder : Android.Support.V7.Widget.RecyclerView.ViewHolder
		{
			readonly TextView title;

			readonly ImageView image;

			public ItemViewHolder (View itemView) : base (itemView)
			{
				this.title = this.ItemView.FindViewById<TextView> (Resource.Id.menu_title);
				this.image = this.ItemView.FindViewById<ImageView> (Resource.Id.menu_image);
			}

			public void Update (Android.Content.Context context, Menu.Item item, bool isLast)
			{
				this.title.Text = item.Title;
				// The icon is looked up by its drawable name from the menu item, not by a compiled
				// resource id.
				this.image.SetImageResource (context.Resources.GetIdentifier (item.Icon, "drawable", context.PackageName));
			}
		}
	}
}
