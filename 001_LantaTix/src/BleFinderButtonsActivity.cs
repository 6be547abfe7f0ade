/*
 * Lists the finder buttons of one stored device and lets the user associate new ones per channel.
 * It follows the same pattern as the wireless-button screen: each resume reloads the device, its
 * device info and its plant from the DeviceId intent extra, and the view model rebuilds the list
 * from the device. Header taps open a finder-button picker for channel 1 or 2. Button taps open
 * the overview screen with the type extra "FINDER". The picker's return triggers only a reload,
 * because this screen sends nothing to the device itself.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;

using LantaTix.Common;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class BleFinderButtonsActivity : BaseBleActivity
    {
        /// <summary>
        /// Request code for the finder-button picker. When it comes back, the list is reloaded
        /// whatever the result code was.
        /// </summary>
        private const int RESULT_BUTTON_ASSOCIATED = 1;

        public Plant Plant { get; private set; }
        public Device Device { get; private set; }
        public DeviceInfo DeviceInfo { get; private set; }

        private RecyclerView list;
        private LinearLayoutManager listManager;
        private ButtonsPartsListAdapter listAdapter;

        private Toolbar toolbar;

        private FinderButtonsViewModel viewModel;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.devicebuttons);

            SetupData();
            SetupUI();
        }

        private void SetupData()
        {
            this.viewModel = new FinderButtonsViewModel(this);
        }

        /// <summary>
        /// Unlike the wireless-button screen, OnResume sets no title and wakes no device here. The
        /// title is set once in SetupUI.
        /// </summary>
        protected async override void OnResume()
        {
            base.OnResume();

            await UpdateData();
        }

        protected async override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == RESULT_BUTTON_ASSOCIATED)
            {
                await UpdateData();
            }
        }

        /// <summary>
        /// Reads Device, DeviceInfo and Plant before updating the view model. HandleAddClick later
        /// reads Plant.Id and Device.Id from these properties.
        /// </summary>
        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                this.Device = await db.LoadDevice(this.Intent.GetIntExtra(Parameters.DeviceId, 0));
                this.DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
                this.Plant = await db.LoadPlant(Device.PlantHandle);
            }

            await this.viewModel.UpdateItems.Execute(this.Device);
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

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = FindViewById<Toolbar>(Resource.Id.appbar);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            this.SupportActionBar.SetTitle(Resource.String.device_buttons_title_sareact);

            listManager = new LinearLayoutManager(this);
            listAdapter = new ButtonsPartsListAdapter(this, this.viewModel);
            listAdapter.ItemClick += (sender, e) =>
            {
                this.ItemClickHandler(e.Item);
            };
            list = FindViewById<RecyclerView>(Resource.Id.data_list);
            list.HasFixedSize = false;
            list.SetLayoutManager(listManager);
            list.SetAdapter(listAdapter);
        }

        /// <summary>
        /// Finder-button rows pass the device, key and button ids plus ButtonType "FINDER" to the
        /// shared overview activity. Row types other than these two are ignored.
        /// </summary>
        private void ItemClickHandler(IDisplayItem e)
        {
            switch (e.UIItemType)
            {
                case "L10N-HEADER":
                    this.HandleAddClick(e);
                    break;
                case "FINDER-BUTTON":
                    var btn = e as PlantFinderButton;
                    var intent = new Intent(this, typeof(BleFinderButtonOverviewActivity));
                    intent.PutExtra(Parameters.DeviceId, Device.Id);
                    intent.PutExtra(Parameters.KeyId, btn.Key.Id);
                    intent.PutExtra(Parameters.ButtonId, btn.Id);
                    intent.PutExtra(Parameters.ButtonType, "FINDER");
                    StartActivity(intent);
                    break;
            }
        }

        /// <summary>
        /// Headers without ShowAction are ignored. An id that is neither channel header leaves
        /// intent null, so no activity starts.
        /// </summary>
        private void HandleAddClick(IDisplayItem e)
        {
            var pi = e as PlantItem;
            if (!pi.ShowAction)
            {
                return;
            }

            Intent intent = null;
            switch (pi.Id)
            {
                case "header-channel1-finder-buttons":
                    intent = new Intent(this, typeof(PlantFinderButtonsActivity));
                    intent.PutExtra(Parameters.DeviceChannel, 1);
                    break;
                case "header-channel2-finder-buttons":
                    intent = new Intent(this, typeof(PlantFinderButtonsActivity));
                    intent.PutExtra(Parameters.DeviceChannel, 2);
                    break;
            }

            if (intent != null)
            {
                intent.PutExtra(Parameters.PlantId, Plant.Id);
                intent.PutExtra(Parameters.DeviceId, Device.Id);

                StartActivityForResult(intent, RESULT_BUTTON_ASSOCIATED);
            }
        }
    }
}
