/*
 * Tab that lists shared device configurations. The list starts empty; each resume, or a call to
 * Update, hides it behind a progress bar, awaits a cloud refresh, and then refills it from the
 * host activity. The fragment must sit in an NfcConfigureActivity, because item taps, the options
 * menu and the refill all cast to that type and call into it. Each row shows the device's name and
 * badge, found by tag, and whom the configuration is shared to or by.
 */
using System;

using Android.App;
using Android.OS;
using Android.Widget;
using Android.Views;
using LantaTix.Common;

namespace LantaTix
{
	public class NfcConfigureTabSharedFragment : AndroidX.Fragment.App.Fragment
	{
		/// <summary>
		/// Null when the fragment is detached or hosted by another activity type.
		/// </summary>
		private NfcConfigureActivity ConfigureActivity
		{
			get { return Activity as NfcConfigureActivity; }
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.NfcConfigureTabSharedFragment, container, false);
			var list = view.FindViewById<ListView>(Resource.Id.list);
			// The adapter starts with no items; rows appear only after UpdateFromCloud refills it.
			list.Adapter = new DeviceConfigurationSharedListAdapter(Activity, null);
			list.ItemClick += (sender, e) =>
			{
				var dcs = (list.Adapter as DeviceConfigurationSharedListAdapter)[e.Position];
				ConfigureActivity.OpenDeviceConfiguration(dcs);
			};
			return view;
		}

		public override void OnResume()
		{
			base.OnResume();
			UpdateFromCloud();
		}

		public void Update()
		{
			UpdateFromCloud();
		}

		public async void UpdateFromCloud()
		{
			// View is null before OnCreateView and after the view is destroyed, so the loading
			// state is shown only when a view exists.
			if (View != null)
			{
				View.FindViewById<ListView>(Resource.Id.list).Visibility = ViewStates.Gone;
				View.FindViewById<ProgressBar>(Resource.Id.progress).Visibility = ViewStates.Visible;
			}

			using (var platform = new Platform(Activity))
			{
				await LanviVex.UpdateSharedConfigurationsFromCloud(platform);
			}

			// The await can finish after the fragment has left the foreground. Checking IsResumed
			// skips the list refresh and the progress-bar reset in that case.
			if (IsResumed)
			{
				var list = View.FindViewById<ListView>(Resource.Id.list);
				var adapter = list.Adapter as DeviceConfigurationSharedListAdapter;
				if (adapter != null)
				{
					adapter.Update(ConfigureActivity.GetDeviceConfigurationsShared());
				}

				list.Visibility = ViewStates.Visible;
				View.FindViewById<ProgressBar>(Resource.Id.progress).Visibility = ViewStates.Gone;
			}
		}

		private class DeviceConfigurationSharedListAdapter : ArrayAdapterBase<DeviceConfigurationShared>
		{
			public DeviceConfigurationSharedListAdapter(Android.App.Activity context, DeviceConfigurationShared[] items)
				: base(context, items)
			{

			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var view = Context.LayoutInflater.Inflate(Resource.Layout.NfcConfigureTabSharedListItem, null);

				var dcs = this[position];

				DeviceInfo info;
				using (var platform = new Platform(Context))
				{
					info = LanviVex.GetDevice(platform, dcs.Tag);
				}
				
				// The badge drawable is found by name at run time; for example, tag 1851 looks up
				// device_1851. GetIdentifier returns 0 when no such drawable exists.
				var imageId = Context.Resources.GetIdentifier("device_" + dcs.Tag, "drawable", Context.PackageName);

				// IsSharedByMe picks the code to show: the recipient's code when this user shared
				// the configuration, the sharer's code otherwise.
				var sharedInfo = dcs.IsSharedByMe
					? string.Format(Context.Resources.GetString(Resource.String.deviceSharedTo), dcs.SharedToCode)
					: string.Format(Context.Resources.GetString(Resource.String.deviceSharedBy), dcs.SharedByCode);

				view.FindViewById<TextView>(Resource.Id.name).Text = info.Name + " ⸱ " + dcs.Name;
				view.FindViewById<TextView>(Resource.Id.info).Text = sharedInfo;
				view.FindViewById<ImageView>(Resource.Id.imgBadge).SetImageResource(imageId);
				view.FindViewById<ImageButton>(Resource.Id.btnOptions).Click += (sender, e) =>
				{
					var popup = new Android.Widget.PopupMenu(Context, sender as View);
					popup.MenuInflater.Inflate(Resource.Menu.NfcConfigureTabSharedItem, popup.Menu);

					// Both menu actions go to the hosting NfcConfigureActivity; any other item id
					// is ignored.
					popup.MenuItemClick += (sender2, e2) =>
					{
						switch (e2.Item.ItemId)
						{
							case Resource.Id.menu_delete:
								(Context as NfcConfigureActivity).DeleteDeviceConfigurationShared(dcs);
								break;

							case Resource.Id.menu_settings:
								(Context as NfcConfigureActivity).OpenDeviceConfiguration(dcs);
								break;
						}
					};

					popup.Show();
				};

				return view;
			}
		}
	}
}
