/*
 * Shows one plant's stored devices and overlays live BLE advertisement data on them. OnCreate
 * builds the UI, starts BLE after a permission check, loads the plant named by the PlantId extra
 * and fills the list; OnResume restarts scanning and reloads the list. Each scan result is turned
 * into a status line decoded from advertised bytes and merged into the matching list entry.
 * Tapping a device opens an overview or a setup activity, depending on whether a master key is
 * stored. Deletion waits for the OK/Cancel dialog and goes through itemToDelete.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Google.Android.Material.FloatingActionButton;
using AndroidX.RecyclerView.Widget;
using LantaTix.Common;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
	[Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
	public class PlantDevicesActivity : BaseBleActivity, DeviceListAdapter.IDeviceManager, OkCancelDialogFragment.IOkCancel
	{
		#region private members

		/// <summary>
		/// Holds the device chosen in DeviceDelete until the dialog answers through Ok or Cancel.
		/// </summary>
		private IDisplayDevice itemToDelete;
		private BleScannerHelper scannerHelper;
		private DeviceListAdapter adapter;
		private RecyclerView list;
		private LinearLayoutManager layoutManager;
		private Toolbar toolbar;
		private View emptyOverlay;

		/// <summary>
		/// Localized labels cached in SetupUI and used to build the status text in
		/// HandleScanResult.
		/// </summary>
		private string channels;
		private string wiredButtons;
		private string channelOn;
		private string channelOff;

		#endregion

		/// <summary>
		/// Null until the database load in OnCreate completes. UpdateUI skips filling the list
		/// while it is null and only refreshes the empty overlay.
		/// </summary>
		public Plant Plant { get; private set; }

		#region activity lifecycle
		protected override async void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.plant_devices_action);
			SetupUI();
			// Passing false makes SetupBLE check permissions first. If they are not yet granted,
			// scanning starts later from OnRequestPermissionsResult.
			SetupBLE(false);
			using (var platform = new Platform(this))
			{
				using (var db = platform.GetDatabase())
				{
					// A missing PlantId extra falls back to 0.
					Plant = await db.LoadPlant(Intent.GetIntExtra(Parameters.PlantId, 0));
				}
			}
			await UpdateUI();
		}

		protected override async void OnResume()
		{
			base.OnResume();
			if (scannerHelper?.Resume() ?? false)
			{
				scannerHelper?.Scan(true);
			}
			await UpdateUI();
		}

		protected override void OnPause()
		{
			base.OnPause();
			scannerHelper?.Pause();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			scannerHelper?.Dispose();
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

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			// Only request code 1001 is handled here. A granted first result calls SetupBLE(true),
			// which skips the permission check; a denial or an empty result closes the screen.
			if (requestCode == 1001)
			{
				if ((grantResults.Length > 0) && grantResults[0] == Permission.Granted)
				{
					SetupBLE(true);
				}
				else
				{
					Finish();
				}
			}
		}
		#endregion

		#region ui

		protected override void SetupUI()
		{
			base.SetupUI();
			channels = Resources.GetString(Resource.String.title_channels);
			wiredButtons = Resources.GetString(Resource.String.title_button);
			channelOn = Resources.GetString(Resource.String.title_channel_on);
			channelOff = Resources.GetString(Resource.String.title_channel_off);
			toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
			emptyOverlay = FindViewById<View>(Resource.Id.emptyOverlay);
			adapter = new DeviceListAdapter(this);
			layoutManager = new LinearLayoutManager(this);
			list = FindViewById<RecyclerView>(Resource.Id.mainList);
			list.HasFixedSize = true;
			list.AddItemDecoration(new DividerItemDecoration(this, layoutManager.Orientation));
			list.SetLayoutManager(layoutManager);
			list.SetAdapter(adapter);
			FindViewById<FloatingActionButton>(Resource.Id.scanButton).Click += ScanClick;
			FindViewById<Button>(Resource.Id.buttonVirtualButtons).Click += HandleVirtualButtonsClick;
			FindViewById<Button>(Resource.Id.buttonRemotes).Click += HandleRemotesClick;
			UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
		}

		/// <summary>
		/// The helper and its ScanResultReceived handler are created only once, so calling this
		/// again after permission is granted does not attach the handler twice. If Setup fails, the
		/// activity shows a toast and finishes.
		/// </summary>
		private void SetupBLE(bool permissionsGranted = false)
		{
			if (scannerHelper == null)
			{
				scannerHelper = new BleScannerHelper(this);
				scannerHelper.ScanResultReceived += HandleScanResult;
			}

			if (permissionsGranted || scannerHelper.CheckForPermissions())
			{
				if (scannerHelper.Setup())
				{
					scannerHelper.Scan(true);
					AwakeDevices(null, 10000);
				}
				else
				{
					Toast.MakeText(this, "This device doesn't support Bluetooth even if advertised!", ToastLength.Long).Show();
					Finish();
				}
			}
		}

		private async Task UpdateUI()
		{
			if (Plant != null)
			{
				SupportActionBar.Title = Title = Plant.Name;
				using (var db = Platform.GetDatabase(this))
				{
					adapter.Clear();
					// The list is rebuilt from the database on every call. Devices are wrapped
					// first, and those tagged GATEWAY are then filtered out.
					adapter.AddRange((await db.ListDevicesByPlant(Plant.Handle)).Select(x => new PlantDevice(x, null, false, false, "DEVICE")).Where(x => x.Device.Tag != "GATEWAY"));
				}
			}
			emptyOverlay.Visibility = (adapter.ItemCount > 0) ? ViewStates.Gone : ViewStates.Visible;
		}
		#endregion

		async void DeviceListAdapter.IDeviceManager.DeviceClick(IDisplayDevice item)
		{
			if (!item.IsVisible)
			{
				// ignore devices that are not visible/loaded yet
				return;
			}
			Intent intent = null;
			// Tags fall into two families, each routed to its own overview activity once a master
			// key exists, and to BleDeviceSetupActivity otherwise. Any other tag leaves intent
			// null, so the tap does nothing.
			switch (item.Device.Tag)
			{
				case "1372":
				case "1321":
				case "1322":
				case "13S2":
				using (var db = Platform.GetDatabase(this))
				{
					if (await db.HasMasterKey(item.Device.Handle))
					{
						intent = new Intent(this, typeof(Ble13OverviewActivity));
					}
					else
					{
						intent = new Intent(this, typeof(BleDeviceSetupActivity));
					}
				}
				break;

				case "1571":
				case "1521":
				case "1521LED":
				using (var db = Platform.GetDatabase(this))
				{
					if (await db.HasMasterKey(item.Device.Handle))
					{
						intent = new Intent(this, typeof(Ble15OverviewActivity));
					}
					else
					{
						intent = new Intent(this, typeof(BleDeviceSetupActivity));
					}
				}
				break;
			}
			if (intent != null)
			{
				intent.PutExtra(Parameters.PlantId, Plant.Id);
				intent.PutExtra(Parameters.DeviceId, item.Device.Id);
				StartActivity(intent);
			}
		}

		void DeviceListAdapter.IDeviceManager.DeviceDelete(IDisplayDevice item)
		{
			itemToDelete = item;
			// The dialog reports back through this activity's Ok or Cancel, which read or clear
			// itemToDelete.
			OkCancelDialogFragment.Create(this, Resource.String.alert_title_question, Resource.String.alert_message_delete_device,
				Resource.String.button_ok, Resource.String.button_cancel).Show(SupportFragmentManager, "DIALOG");
		}

		#region private methods

		private void ScanClick(object sender, System.EventArgs e)
		{
			var intent = new Intent(this, typeof(PlantDevicesScanActivity));
			intent.PutExtra(Parameters.PlantId, Plant.Id);
			StartActivity(intent);
		}

		private async void HandleScanResult(object sender, ScanResultEventArgs args)
		{
			var device = new PlantDevice(args.Device.Device, null, true, false, "DEVICE");
			switch (device.Device.Tag)
			{
				case "1372":
				case "1321":
				case "1322":
				case "13S2":
				// Bit 0 and bit 4 of byte 6 give the two channel states, and the same bits of byte
				// 7 give the two wired-button states. For example, Data[6]=0x11 and Data[7]=0x01
				// produce "channels: on/on  button: on/off", using the cached labels.
				device.Info2 = $"{channels}: {((device.Device.Data[6] & 0x01) == 0 ? channelOff : channelOn)}/{((device.Device.Data[6] & 0x10) == 0 ? channelOff : channelOn)}  {wiredButtons}: {((device.Device.Data[7] & 0x01) == 0 ? channelOff : channelOn)}/{((device.Device.Data[7] & 0x10) == 0 ? channelOff : channelOn)}";
				break;

				case "1571":
				case "1521":
				case "1521LED":
				// Byte 4 is printed directly as a percentage, and bit 0 of byte 7 picks on or off.
				// For example, Data[4]=50 and Data[7]=0x00 produce "channels: 50%  button: off".
				device.Info2 = string.Format("{0}: {1}%  {2}: {3}", channels, device.Device.Data[4], wiredButtons, ((device.Device.Data[7] & 0x01) == 0 ? channelOff : channelOn));
				break;
			}
			// Only devices already listed for this plant are updated; scanned devices with no
			// matching list entry are ignored.
			var item = adapter.Find(device);
			if (item != null)
			{
				// keep names parsed from scanned data
				if (item.Device.Data == null)
				{
					using (var db = Platform.GetDatabase(this))
					{
						item.Device.Name = device.Device.Name;
						item.Device.Data = device.Device.Data;
						await db.UpdateDevice(item.Device);
					}
				}
				adapter.Update(device, false);
			}
		}

		private void HandleVirtualButtonsClick(object sender, System.EventArgs e)
		{
			var intent = new Intent(this, typeof(PlantVirtualButtonsActivity));
			intent.PutExtra(Parameters.PlantId, Plant.Id);
			StartActivity(intent);
		}

		private void HandleRemotesClick(object sender, System.EventArgs e)
		{
			var intent = new Intent(this, typeof(PlantButtonsActivity));
			intent.PutExtra(Parameters.PlantId, Plant.Id);
			StartActivity(intent);
		}
		#endregion

		#region Implementation of IOkCancel

		/// <summary>
		/// Removes the device, marks its plant for sync and pushes the plant through
		/// LanviVex.UpdatePlant, then rebuilds the list.
		/// </summary>
		public async void Ok()
		{
			using (var db = Platform.GetDatabase(this))
			{
				await db.DeleteDevice(itemToDelete.Device.Id);
				await db.MarkPlantForSync(itemToDelete.Device.PlantHandle);
			}
			await LanviVex.UpdatePlant(new Platform(this), itemToDelete.Device.PlantHandle);
			await UpdateUI();
		}

		public void Cancel()
		{
			itemToDelete = null;
		}
		#endregion
	}
}
