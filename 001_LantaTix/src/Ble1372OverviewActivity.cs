/*
 * Shows a two-channel BLE device as tabbed pages, loading its record from the local database and
 * then reading its two channel settings over BLE. On create, UpdateData loads the device, plant,
 * button counts and scenarios. UpdateDeviceData then runs one BLE transaction and learns from the
 * device's reply whether the stored master key is accepted. Only after that does it install the
 * pager adapter, whose page count depends on HasMasterKey. Later actions reuse the encoder built
 * in that step: test presses, configuring, deleting a scenario and resetting. Each BLE action
 * builds a fresh transaction manager and clears the btm field once it ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Views;
using Android.Widget;
using LantaTix.Common;
using LantaTix.Configurations;
using Java.Util;
using Boolean = System.Boolean;

namespace LantaTix
{
	[Activity( Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait )]
	public class Ble1372OverviewActivity : BaseBleActivity
	{
		/// <summary>
		/// Built in UpdateDeviceData from the device's master key, and reused by SendTest,
		/// Configure, ResetDevice and DeleteScenario, so those need the initial read to have got
		/// this far.
		/// </summary>
		Device13xxEncoder encoder;
		/// <summary>
		/// Non-null only while a transaction runs; every BLE method clears it in its finally block,
		/// so the Home button can abort just the transaction that is still in flight.
		/// </summary>
		BleTransactionManager btm;
		Android.Support.V7.Widget.Toolbar toolbar;
		Android.Support.V4.View.ViewPager pager;

		public Plant Plant { get; private set; }

		public DeviceInfo DeviceInfo { get; private set; }
		public Device Device { get; private set; }
		/// <summary>
		/// Set from the device's reply to the key command in UpdateDeviceData, and read before the
		/// adapter exists to decide between two and four pages.
		/// </summary>
		public Boolean HasMasterKey { get; private set; }
		int buttons1Count;
		int buttons2Count;
		List<LantaTix.Common.ScenarioInfo> scenarios;
		/// <summary>
		/// Receives the 18 bytes that start at offset 5 of each channel 1 read.
		/// </summary>
		byte[] data1 = new byte[27];

		/// <summary>
		/// Order matters: the device record must be loaded before the BLE read can build its
		/// encoder and target UUID, and the pages show only once the read has finished. Waking
		/// devices every 10000 starts last.
		/// </summary>
		protected async override void OnCreate (Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView (Resource.Layout.ble1372_overview);
			SetupUI ();
			await UpdateData ();
			await UpdateDeviceData ();
			UpdateUI ();
			AwakeDevices (interval: 10000);
		}

		protected override void OnPause ()
		{
			base.OnPause ();
		}

		/// <summary>
		/// OnResume runs while OnCreate is still awaiting, so UpdateUI can run here before the
		/// adapter exists; UpdateFragment's null-adapter check covers that. Reloading here shows
		/// changes saved by the activities this one launches.
		/// </summary>
		protected async override void OnResume ()
		{
			base.OnResume ();
			await UpdateData ();
			UpdateUI ();
		}

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			MenuInflater.Inflate (Resource.Menu.ble1372, menu);
			return base.OnCreateOptionsMenu (menu);
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			int itemId = item.ItemId;
			if (itemId == Android.Resource.Id.Home) {
				// Stops an in-flight read, reset or delete before the activity closes.
				if (this.btm != null) {
					this.btm.Abort ();
				}
				this.Finish ();
				return true;
			} else if (itemId == Resource.Id.menu_master_key) {
				AssociateMaster ();
				return true;
			}
			return base.OnOptionsItemSelected (item);
		}

		protected override void SetupUI ()
		{
			base.SetupUI ();
			toolbar = FindViewById<Android.Support.V7.Widget.Toolbar> (Resource.Id.toolbar);
			pager = FindViewById<Android.Support.V4.View.ViewPager> (Resource.Id.pager);
			// Refreshes a page each time it is selected, so it shows the latest data even if it
			// was recreated after DestroyItem.
			pager.PageSelected += (object sender, Android.Support.V4.View.ViewPager.PageSelectedEventArgs e) => {
				this.UpdateFragment (e.Position);
			};
			FindViewById<Android.Support.Design.Widget.TabLayout> (Resource.Id.tabs).SetupWithViewPager (pager);
			UXUtils.SetToolbarAsDefaultSupportActionBar (this, toolbar);
		}

		async Task UpdateData ()
		{
			// Both the platform and the database are disposed as soon as loading ends. The device
			// id comes from the intent extra and defaults to 0 when the extra is missing.
			using (var platform = new Platform (this)) {
				using (var db = platform.GetDatabase ()) {
					this.Device = await db.LoadDevice (this.Intent.GetIntExtra (Parameters.DeviceId, 0));
					this.Plant = await db.LoadPlant (this.Device.PlantHandle);
					this.DeviceInfo = LanviVex.GetDevice (platform, this.Device.Tag);
					// Button counts are stored per channel, 1 and 2, and go to the matching pages
					// 0 and 1.
					this.buttons1Count = await db.GetDeviceButtonsByDeviceCount (this.Device.Handle, 1);
					this.buttons2Count = await db.GetDeviceButtonsByDeviceCount (this.Device.Handle, 2);
					this.scenarios = await db.ListScenariosByDeviceHandle (this.Device.Handle, 8);
				}
			}
		}

		void UpdateUI ()
		{
			if (this.Device != null) {
				SupportActionBar.Title = this.Title = this.Device.Name;
			}
			UpdateFragment (0);
			UpdateFragment (1);
			UpdateFragment (2);
			UpdateFragment (3);
		}

		/// <summary>
		/// Deserializes the channel data again on each call, so the pages see any changes that
		/// HandleChannelRead or the database wrote into Device.
		/// </summary>
		void UpdateFragment (int position)
		{
			if (pager.Adapter == null) {
				return;
			}

			if (Device != null) {
				var device = Device13xx2ChData.Deserialize (Device);
				switch (position) {
				case 0:
					var f1 = (this.pager.Adapter as PagerAdapter).GetItem (0) as Ble1372OverviewFragment;
					if (f1 != null) {
						f1.UpdateUI (Device.Tag, device, this.buttons1Count);
					}
					break;
				case 1:
					var f2 = (this.pager.Adapter as PagerAdapter).GetItem (1) as Ble1372OverviewFragment;
					if (f2 != null) {
						f2.UpdateUI (Device.Tag, device, this.buttons2Count);
					}
					break;
				case 2:
					// Pages 2 and 3 exist only with a master key, matching PagerAdapter.Count, so
					// they are skipped without it.
					if (this.HasMasterKey) {
						var f3 = (this.pager.Adapter as PagerAdapter).GetItem (2) as Ble1372OverviewDeviceFragment;
						if (f3 != null) {
							f3.UpdateUI (Device);
						}
					}
					break;
				case 3:
					if (this.HasMasterKey) {
						var f4 = (this.pager.Adapter as PagerAdapter).GetItem (3) as Ble1372OverviewScenarioFragment;
						if (f4 != null && this.scenarios != null) {
							f4.UpdateUI (this.scenarios);
						}
					}
					break;
				}
			}
		}

		async Task UpdateDeviceData ()
		{
			ShowBusy (Resource.String.busy_reading);
			encoder = await BleDeviceEncoder.CreateWithMasterKey<Device13xxEncoder> (Device);
			// Encodes command 112 with the key secret. The device's reply to it, checked below,
			// decides HasMasterKey.
			var commandBytes = await encoder.EncodeCommand (112, encoder.Key.Secret, 32);

			btm = new BleTransactionManager (this, Device, BleDeviceSupport.GetDeviceUuid (DeviceInfo).ToUUID ());
			// Steps run in the order they are chained: read both channels, write the key command,
			// then check the first byte of the commands characteristic. A zero first byte counts
			// as success.
			btm.OnConnect (() => {
				ShowBusy (Resource.String.busy_discovering);
			}).Read (BleDeviceData.UuidChannel1.ToUUID (), (UUID uuid, byte[] data) => {
				HandleChannelRead (1, data);
			}).Read (BleDeviceData.UuidChannel2.ToUUID (), (UUID uuid, byte[] data) => {
				HandleChannelRead (2, data);
			}).Write (BleDeviceData.UuidCommands.ToUUID (), commandBytes).Check (BleDeviceData.UuidCommands.ToUUID (), (byte[] b) => {
				return b [0] == 0;
			}, (UUID uuid, byte[] data, bool success) => {
				this.HasMasterKey = success;
			});

			try {
				await btm.Start ();
				// The adapter is created only after the transaction, so Count already sees the
				// final HasMasterKey. On any failure the activity closes instead of showing pages.
				this.pager.Adapter = new PagerAdapter (this);
				HideBusy ();
				UpdateUI ();
			} catch (System.Exception e) {
				ShowError (e);
				this.Finish ();
			} finally {
				this.btm = null;
			}
		}

		/// <summary>
		/// The channel 1 data must hold at least 23 bytes (5 + 18), or Array.Copy throws. Each read
		/// is merged into Device and saved at once.
		/// </summary>
		async void HandleChannelRead (int channel, byte[] data)
		{
			if (channel == 1) {
				System.Array.Copy (data, 5, data1, 0, 18);
			}
			Device13xxData.UpdateDeviceConfiguration (Device, channel, data);
			using (var db = Platform.GetDatabase (this)) {
				await db.UpdateDevice (Device);
			}
		}

		/// <summary>
		/// Called on touch down and again on release. While an advertisement is still running, a
		/// press is dropped and a release waits 500 ms before sending, so the release is not lost.
		/// </summary>
		public async void SendTest (int channel, bool isPressed)
		{
			if (AdvertiseHelper.IsAdvertising) {
				if (isPressed) {
					return;
				} else {
					await Task.Delay (500);
				}
			}
			var dataBytes = await this.encoder.EncodeButton (channel, isPressed);
			Platform.Debug ("(1372 OVERVIEW) TEST: pressed = {0} data = {1}", isPressed, BitUtils.EncodeHexString (dataBytes, " "));
			AdvertiseHelper.SendAdvertise (dataBytes);
		}

		public void Configure (int channel)
		{
			var intent = new Android.Content.Intent (this, typeof (Ble1372ConfigureActivity));
			intent.PutExtra (Parameters.DeviceId, this.Device.Id);
			intent.PutExtra (Parameters.DeviceChannel, channel);
			// Passes on the id of the key chosen during the initial read, so the configure screen
			// uses the same key.
			intent.PutExtra (Parameters.KeyId, this.encoder.Key.Id);
			this.StartActivity (intent);
		}

		public void AssociateMaster ()
		{
			var intent = new Android.Content.Intent (this, typeof (BleDeviceSetupActivity));
			intent.PutExtra (Parameters.DeviceId, this.Device.Id);
			this.StartActivity (intent);
		}

		public void AssociateButton (int channel)
		{
			var intent = new Android.Content.Intent (this, typeof (DeviceButtonsActivity));
			intent.PutExtra (Parameters.DeviceId, this.Device.Id);
			intent.PutExtra (Parameters.DeviceChannel, channel);
			this.StartActivity (intent);
		}

		public async void UpdateDeviceName (string name)
		{
			this.Device.Name = name;
			using (var db = Platform.GetDatabase (this)) {
				await db.UpdateDevice (this.Device);
			}
			this.UpdateUI ();
			Toast.MakeText (this, this.Resources.GetString (Resource.String.overview_saved), ToastLength.Short).Show ();
		}

		public async void RemoveDevice ()
		{
			using (var db = Platform.GetDatabase (this)) {
				await db.DeleteDevice (this.Device.Id);
			}
			this.Finish ();
		}

		public async void ResetDevice ()
		{
			ShowBusy (Resource.String.busy_reading);
			// Command 82 is sent with an empty payload. Its write is not followed by a Check step,
			// unlike the key and delete commands.
			var commandBytes = await encoder.EncodeCommand (82, new byte[]{}, 32);

			btm = new BleTransactionManager (this, Device, BleDeviceSupport.GetDeviceUuid (DeviceInfo).ToUUID ());
			btm.OnConnect (() => {
				ShowBusy (Resource.String.busy_restoring);
			}).Write (BleDeviceData.UuidCommands.ToUUID (), commandBytes);

			try {
				await btm.Start ();
			} catch (System.Exception e) {
				ShowError (e);
				// On failure the busy indicator is hidden and the local record is kept. On success
				// the activity finishes without hiding it.
				HideBusy ();
				return;
			} finally {
				this.btm = null;
			}

			// The local record is deleted only after the reset write succeeded.
			using (var db = Platform.GetDatabase (this)) {
				await db.DeleteDevice (this.Device.Id);
			}
			this.Finish ();
		}

		public void EditScenario (LantaTix.Common.ScenarioInfo scenario)
		{
			var intent = new Android.Content.Intent (this, typeof (ScenarioActivity));
			intent.PutExtra (Parameters.DeviceId, this.Device.Id);
			intent.PutExtra (Parameters.ScenarioIndex, scenario.Scenario.Index);
			this.StartActivity (intent);
		}

		public async Task DeleteScenario (LantaTix.Common.ScenarioInfo scenario)
		{
			ShowBusy (Resource.String.busy_reading);
			// The payload is 21 bytes and only the last one is set: a scenario with Index 3 gives
			// twenty zero bytes followed by 3.
			var payload = new byte[21];
			payload [20] = (byte)scenario.Scenario.Index;
			var commandBytes = await encoder.EncodeCommand (100, payload, 32);

			btm = new BleTransactionManager (this, Device, BleDeviceSupport.GetDeviceUuid (DeviceInfo).ToUUID ());
			btm.OnConnect (() => {
				ShowBusy (Resource.String.busy_restoring);
			}).Write (BleDeviceData.UuidCommands.ToUUID (), commandBytes).Check (BleDeviceData.UuidCommands.ToUUID (), (byte[] b) => {
				return b [0] == 0;
			}, null);

			try {
				// The local scenario is deleted only if the transaction completes, including the
				// zero-byte check, and the list is reloaded so page 3 drops it.
				await btm.Start ();
				using (var db = Platform.GetDatabase (this)) {
					await db.DeleteScenario (scenario.Scenario.Id);
					this.scenarios = await db.ListScenariosByDeviceHandle (this.Device.Handle, 8);
				}
				UpdateFragment (3);
			} catch (System.Exception e) {
				ShowError (e);
			} finally {
				this.btm = null;
			}
			HideBusy ();
		}

		void ShowError (System.Exception e)
		{
			// A cancelled task, such as one stopped through Abort, shows no message; any other
			// exception shows the general failure toast.
			if (!(e is System.Threading.Tasks.TaskCanceledException)) {
				Toast.MakeText (this, Resource.String.failed_general, ToastLength.Long).Show ();
			}
		}

		/// <summary>
		/// Keeps its own cache of up to four fragments so the activity can reach the live pages
		/// through GetItem.
		/// </summary>
		class PagerAdapter : Android.Support.V4.App.FragmentStatePagerAdapter
		{
			readonly Ble1372OverviewActivity activity;

			readonly Android.Support.V4.App.Fragment[] fragments;

			public PagerAdapter (Ble1372OverviewActivity activity) : base (activity.SupportFragmentManager)
			{
				this.activity = activity;
				fragments = new Android.Support.V4.App.Fragment[4];
			}

			public override int Count {
				get {
					if (activity.HasMasterKey) {
						return 4;
					} else {
						return 2;
					}
				}
			}

			/// <summary>
			/// Creates a page on first request and caches it. Positions 0 and 1 become channel
			/// pages with channel 1 + position, so position 0 maps to channel 1 and position 1 to
			/// channel 2.
			/// </summary>
			public override Android.Support.V4.App.Fragment GetItem (int position)
			{
				var fragment = fragments [position];
				if (fragment == null) {
					switch (position) {
					case 0:
					case 1:
						fragment = new Ble1372OverviewFragment ();
						fragment.Arguments = new Bundle ();
						fragment.Arguments.PutInt (Parameters.DeviceChannel, 1 + position);
						break;
					case 2:
						fragment = new Ble1372OverviewDeviceFragment ();
						break;
					case 3:
						fragment = new Ble1372OverviewScenarioFragment ();
						break;
					}
					fragments [position] = fragment;
				}
				return fragment;
			}

			public override void DestroyItem (Android.Views.ViewGroup container, int position, Java.Lang.Object @object)
			{
				base.DestroyItem (container, position, @object);
				// Clearing the slot makes the next GetItem create a new fragment instead of
				// returning one whose view was destroyed.
				fragments [position] = null;
			}

			public override Java.Lang.ICharSequence GetPageTitleFormatted (int position)
			{
				// The format string receives the button number, 1 or 2; positions outside 0 to 3
				// throw.
				var fmt = activity.Resources.GetString (Resource.String.overview_button);
				switch (position) {
				case 0:
					return new SpannableString (string.Format (fmt, 1));
				case 1:
					return new SpannableString (string.Format (fmt, 2));
				case 2:
					return new SpannableString (activity.Resources.GetString (Resource.String.overview_device));
				case 3:
					return new SpannableString (activity.Resources.GetString (Resource.String.overview_scenario));
				}
				throw new System.InvalidOperationException ($"invalid position: {position}");
			}
		}
	}
}
