/*
 * Lists a plant's virtual buttons and handles adding, renaming, deleting and tapping them. With a
 * positive DeviceId extra the screen acts as a picker: a tap returns the button id as the result
 * and closes. Without that extra, a tap broadcasts a BLE test advertisement encoded from the
 * button's key. Rename goes through CommonRenameActivity, with selectedButton held until the
 * result arrives. Delete goes through the OK/Cancel dialog, with itemToDelete held until Ok or
 * Cancel. Rename and delete each mark the plant for sync, regenerate it and reload the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.FloatingActionButton;
using Android.Views;
using LantaTix.Common;
using LantaTix.Configurations;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Activity(
        Theme           = "@style/LantaTix", 
        ScreenOrientation = ScreenOrientation.Portrait)]
    public class PlantVirtualButtonsActivity : AppCompatActivity, ButtonsListAdapter.IButtonsManager, OkCancelDialogFragment.IOkCancel
    {
        /// <summary>
        /// Request code matched in OnActivityResult to recognise the rename screen's result.
        /// </summary>
        const int RenameRequest = 100;

        BleAdvertiseHelper      advertiseHelper;

        ButtonsListAdapter      adapter;
        RecyclerView            list;
        LinearLayoutManager     layoutManager;
        Toolbar                 toolbar;
        View                    emptyOverlay;

        PlantVirtualButton      selectedButton;
        /// <summary>
        /// The button the OK/Cancel dialog acts on; Ok deletes it, and both Ok and Cancel clear it.
        /// </summary>
        IDisplayDeviceButton    itemToDelete;

        public Plant Plant
        {
            get;
            private set;
        }

        /// <summary>
        /// Device type info, filled only when a device id was passed.
        /// </summary>
        public DeviceInfo Device
        {
            get;
            private set;
        }

        /// <summary>
        /// Non-null only in picker mode, where DeviceButtonClick uses it to choose between
        /// returning a result and sending a test.
        /// </summary>
        public Device DeviceInstance
        {
            get;
            private set;
        }

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.PlantVirtualButtonsActivity);
            SetupUI();
            await UpdateData();
            advertiseHelper = new BleAdvertiseHelper();
            UpdateUI();
        }

        /// <summary>
        /// Reloading on every resume makes buttons created in PlantVirtualButtonAddActivity appear
        /// on return.
        /// </summary>
        protected override async void OnResume()
        {
            base.OnResume();
            await UpdateData();
            UpdateUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();
                    return true;

                case Resource.Id.PlantRename:
                    OkCancelDialogFragment
                        .Create(this, Resource.String.renameButton, Resource.String.renameButtonDesc, Resource.String.saveChanges, Resource.String.cancel)
                        .Show(SupportFragmentManager, "DIALOG");
                    return true;

                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        void SetupUI()
        {
            toolbar             = FindViewById<Toolbar>(Resource.Id.Toolbar);
            emptyOverlay        = FindViewById<View>(Resource.Id.EmptyOverlay);

            adapter             = new ButtonsListAdapter(this);
            layoutManager       = new LinearLayoutManager(this);
            
            list                = FindViewById<RecyclerView>(Resource.Id.ButtonsListView);
            list.HasFixedSize   = true;
            list.AddItemDecoration(new DividerItemDecoration(this, layoutManager.Orientation));
            list.SetLayoutManager(layoutManager);
            list.SetAdapter(adapter);

            var add         = FindViewById<FloatingActionButton>(Resource.Id.AddButton);
            add.Click       += HandleAddClick;

            var empty       = FindViewById<TextView>(Resource.Id.EmptyOverlayMessage);
            empty.SetText(Resource.String.theresNoVirtualButtons);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
        }

        async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                // Plant and device are loaded once, and later calls only reload the buttons.
                if (Plant == null)
                {
                    var deviceInstanceId = Intent.GetIntExtra(Parameters.DeviceId, 0);
                    Plant = await db.LoadPlant(Intent.GetIntExtra(Parameters.PlantId, 0));
                    if (deviceInstanceId > 0)
                    {
                        DeviceInstance  = await db.LoadDevice(deviceInstanceId);
                        Device          = LanviVex.GetDevice(platform, DeviceInstance.Tag);
                    }
                }
                var buttons = (await db.ListVirtualButtonsByPlant(Plant.Handle))
                                .Select(x => new PlantVirtualButton(x));

                // The adapter is cleared and refilled on every call, so a reload after an add,
                // rename or delete shows the current set without duplicates.
                adapter.Clear();
                adapter.AddRange(buttons);
            }
        }

        void UpdateUI()
        {
            if (Plant != null)
            {
                SupportActionBar.Title = 
                    Title = 
                        Resources.GetString(Resource.String.virtualButtonsDescTitle);
            }
            // The empty overlay is shown exactly when the adapter holds no items.
            emptyOverlay.Visibility = adapter.ItemCount == 0 ? ViewStates.Visible : ViewStates.Gone;
        }

        void HandleAddClick(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(PlantVirtualButtonAddActivity));
            // Passes the plant id so the add screen loads the same plant.
            intent.PutExtra(Parameters.PlantId, Plant.Id);
            StartActivity(intent);
        }

        async void ButtonsListAdapter.IButtonsManager.DeviceButtonClick(IDisplayDeviceButton item)
        {
            // Picker mode returns the chosen button id to the caller instead of testing it.
            if (DeviceInstance != null)
            {
                var result = new Intent();
                result.PutExtra(Parameters.ButtonId, item.Id);
                SetResult(Result.Ok, result);
                Finish();
            }
            else
            {
                await SendTest((VirtualButton)item.Button);
            }
        }

        async Task SendTest(VirtualButton button)
        {
            // If an advertisement is still running, the method waits 500 ms once and then sends
            // anyway.
            if (advertiseHelper.IsAdvertising)
            {
                await Task.Delay(500);
            }
            // The test packet uses the 13xx encoder with a key derived from the virtual button and
            // is logged as hex with pressed = false.
            var encoder = BleDeviceEncoder.CreateWithKey<Device13xxEncoder>(Key.FromVirtualButton(button));
            var data = await encoder.EncodeButton(-1, false);
            Platform.Debug("TEST: pressed = {0} data = {1}", false, BitUtils.EncodeHexString(data, " "));
            advertiseHelper.SendAdvertise(data);
        }

        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Other request codes and cancelled renames are ignored.
            if (requestCode == RenameRequest && resultCode == Result.Ok)
            {
                var newName = data.GetStringExtra(Parameters.DeviceName);
                using (var db = Platform.GetDatabase(this))
                {
                    // The button is reloaded by the id saved in DeviceButtonRename, renamed,
                    // stored, and its plant marked for sync.
                    var virtualButton = await db.LoadVirtualButton(selectedButton.Id);
                    virtualButton.Name = newName;
                    await db.UpdateVirtualButton(virtualButton);
                    await db.MarkPlantForSync(Plant.Handle);
                }

                await LanviVex.UpdatePlant(new Platform(this), Plant.Handle);
                selectedButton = null;
                await UpdateData();
                UpdateUI();
            }
        }

        public void DeviceButtonRename(IDisplayDeviceButton item)
        {
            var intent      = new Intent(this, typeof(CommonRenameActivity));
            // Remembered because the new name only comes back later in OnActivityResult.
            selectedButton  = item as PlantVirtualButton;
            intent.PutExtra(Parameters.DeviceName, selectedButton.Name);
            StartActivityForResult(intent, RenameRequest);
        }

        /// <summary>
        /// Deletes the pending button, marks the plant for sync, regenerates it and reloads the
        /// list before clearing itemToDelete.
        /// </summary>
        public async void Ok()
        {
            using (var db = Platform.GetDatabase(this))
            {
                await db.DeleteVirtualButton(itemToDelete.Id);
                await db.MarkPlantForSync(Plant.Handle);
            }
            await LanviVex.UpdatePlant(new Platform(this), Plant.Handle);

            await UpdateData();
            UpdateUI();

            itemToDelete = null;
        }

        public void Cancel()
        {
            itemToDelete = null;
        }
    }
}
