/*
 * A portrait activity that lists the supported device models and opens a configuration screen for
 * the one the user taps. OnCreate sets the layout, creates the view model, builds the list UI over
 * it, and then awaits the view model's UpdateItems to fill the list. Taps arrive through the
 * adapter's ItemClick event and are routed by the device's hardware type, family and demo flag.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;

using LantaTix.Common;

namespace LantaTix
{
    [Activity(
        Theme = "@style/LantaTix",
        ScreenOrientation = ScreenOrientation.Portrait)]
    public class DevicesActivity : AppCompatActivity
    {
        RecyclerView list;
        LinearLayoutManager listManager;
        DevicesListAdapter listAdapter;
        DevicesViewModel viewModel;

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_device);

            // SetupData must run before SetupUI, because the adapter is constructed with
            // this.viewModel and would otherwise receive null.
            SetupData();
            SetupUI();
            await UpdateData();
        }

        void SetupData()
        {
            this.viewModel = new DevicesViewModel(this);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The toolbar's home button closes this activity instead of using the default
            // handling.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        void SetupUI()
        {
            this.Title = this.Resources.GetString(Resource.String.device_view_title);
            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, this.Title);

            this.listManager = new LinearLayoutManager(this);
            this.listAdapter = new DevicesListAdapter(this, this.viewModel);
            // The adapter raises the event with the tapped display item, which may be a header as
            // well as a device row.
            this.listAdapter.ItemClick += (object sender, RecyclerClickEventArgs<IDisplayItem> e) =>
            {
                ItemClickHandler(e.Item);
            };

            this.list = FindViewById<RecyclerView>(Resource.Id.list);
            this.list.HasFixedSize = false;
            this.list.SetLayoutManager(listManager);
            this.list.SetAdapter(listAdapter);
        }

        async System.Threading.Tasks.Task UpdateData()
        {
            await this.viewModel.UpdateItems.Execute();
        }

        void ItemClickHandler(IDisplayItem item)
        {
            // Headers and any other rows that are not device entries are ignored.
            if (!(item is PlantDeviceInfoItem plantDeviceItem))
                return;

            var device = plantDeviceItem.DeviceInfo;
            // NFC devices open the NFC configuration screen with the device tag as an extra.
            // Hardware values other than "NFC" and "BLE" start nothing.
            if (device.Hardware == "NFC")
            {
                var intent = new Intent(this, typeof(NfcConfigureActivity));
                intent.PutExtra(Parameters.DeviceTag, device.Tag);
                StartActivity(intent);
            }

            if (device.Hardware == "BLE")
            {
                Intent intent = null;
                // For the Yesly family, the choice of screen depends on whether a stored
                // configuration with a user email exists: with one, PlantsActivity opens; without
                // one, PlantsNoLoginActivity opens.
                if (device.IsYeslyFamily)
                {
                    var configuration = LanviVex.HasConfiguration ? LanviVex.Configuration : null;
                    if (configuration is object && configuration.UserEmail != null)
                    {
                        intent = new Intent(this, typeof(PlantsActivity));
                    }
                    else
                    {
                        intent = new Intent(this, typeof(PlantsNoLoginActivity));
                    }
                }
                else
                {
                    // Other BLE devices open the demo screen when flagged as demo, and the device
                    // list screen otherwise.
                    intent = device.IsDemo ? new Intent(this, typeof(Ble1851DemoActivity)) : new Intent(this, typeof(Ble1851DevicesActivity));
                }
                // Every BLE target receives the device tag under the same key as the NFC screen.
                intent.PutExtra(Parameters.DeviceTag, device.Tag);
                StartActivity(intent);
            }
        }
    }
}
