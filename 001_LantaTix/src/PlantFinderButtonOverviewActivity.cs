/*
 * Shows the settings menu for one finder button within a plant, working against local data and the
 * plant sync rather than the button itself. Each resume reloads the plant by the PlantHandle extra
 * and the button by the ButtonId extra. It then passes the ButtonDeviceCount extra to the view
 * model so it can hide delete, and sets the title from the button name. Configure, replace and
 * firmware update open another screen with the plant and button details. Rename and delete change
 * the local database, mark the plant for sync and push it through UpdatePlant.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class PlantFinderButtonOverviewActivity : BaseBleActivity,
        OkCancelDialogFragment.IOkCancel
    {
        /// <summary>
        /// plantHandle is kept separately because rename and delete sync by handle, while the other
        /// screens are started with plant.Id.
        /// </summary>
        Common.Plant plant;
        Common.Device button;
        string plantHandle;

        RecyclerView list;
        LinearLayoutManager listManager;
        UIListItemAdapter listAdapter;
        Toolbar toolbar;

        PlantFinderButtonViewModel viewModel;

        /// <summary>
        /// Request code matched in OnActivityResult for the rename screen.
        /// </summary>
        const int UpdateDeviceName = 100;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.ActivityDeviceList);

            SetupData();
            SetupUI();
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();

                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }


        protected override async void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Only a confirmed rename is handled.
            if (requestCode == UpdateDeviceName && resultCode == Result.Ok)
            {
                // get return values
                var newName = data.GetStringExtra(Parameters.DeviceName);

                // save
                using (var db = Platform.GetDatabase(this))
                {
                    // The name is saved before the plant is marked for sync, so the pushed plant
                    // includes it.
                    button.Name = newName;

                    await db.UpdateDevice(button);
                    await db.MarkPlantForSync(plantHandle);
                }

                // Pushes the marked plant; the reload that follows brings back the saved row.
                await Common.LanviVex.UpdatePlant(new global::LantaTix.Platform(this), plantHandle);

                // reload
                await UpdateData();

                // update view
                UpdateUI();
            }
        }

        void SetupData()
        {
            // Created before SetupUI, which hands it to the list adapter.
            viewModel = new PlantFinderButtonViewModel();
        }

        protected override async void OnResume()
        {
            base.OnResume();

            await UpdateData();
            UpdateUI();
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = FindViewById<Toolbar>(Resource.Id.action_toolbar);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            listManager = new LinearLayoutManager(this);
            listAdapter = new UIListItemAdapter(this, viewModel);
            listAdapter.ItemClick += (object sender, RecyclerClickEventArgs<IUIListItem> e) =>
            {
                ExecuteMenuAction(e.Item);
            };

            list = FindViewById<RecyclerView>(Resource.Id.list);
            list.HasFixedSize = false;
            list.SetLayoutManager(listManager);
            list.SetAdapter(listAdapter);
        }

        async Task UpdateData()
        {
            using (var p = new global::LantaTix.Platform(this))
            {
                using (var db = p.GetDatabase())
                {
                    // The handle is read again from the same intent on each reload.
                    plantHandle = Intent.GetStringExtra(Parameters.PlantHandle);
                    plant = await db.LoadPlant(plantHandle);
                    button = await db.LoadDevice(Intent.GetIntExtra(Parameters.ButtonId, 0));
                }
            }

            // The count must be set before UpdateItems so the view model can decide whether to
            // offer delete; a missing extra gives 0.
            viewModel.DeviceButtonDeviceCount = Intent.GetIntExtra(Parameters.ButtonDeviceCount, 0);

            await viewModel.UpdateItems.Execute(button);
        }

        void UpdateUI()
        {
            if (button != null)
            {
                SupportActionBar.Title = Title = button.Name;
            }
        }

        public void ExecuteMenuAction(IUIListItem menuItem)
        {
			// Every case reads plant or button, so these must have been loaded by UpdateData;
			// unknown ids do nothing.
			Intent intent = null;

			switch (menuItem.Id)
            {
                case "action-rename":
                    intent = new Intent(this, typeof(CommonRenameActivity));
                    intent.PutExtra(Parameters.DeviceName, button.Name);
                    // The result comes back in OnActivityResult under UpdateDeviceName.
                    StartActivityForResult(intent, UpdateDeviceName);
                    break;

				case "action-configure":
					intent = new Intent(this, typeof(Ble1YxxConfigureActivity));
					intent.PutExtra(Parameters.PlantId, plant.Id);
					intent.PutExtra(Parameters.DeviceId, button.Id);
					intent.PutExtra(Parameters.DeviceTag, button.Tag);
					intent.PutExtra(Parameters.DeviceAddress, button.Address);

					StartActivity(intent);

                    break;

				case "action-replace":
					// Replace starts device setup for the same tag, passing this button's id as
					// the one to clone and flagging it as a replacement.
					intent = new Intent(this, typeof(BleDeviceInitActivity));
                    intent.PutExtra(Parameters.PlantId, plant.Id);
                    intent.PutExtra(Parameters.DeviceTag, button.Tag);
                    intent.PutExtra(Parameters.DeviceCloneId, button.Id);
                    intent.PutExtra(Parameters.DeviceIsReplace, true);

                    StartActivity(intent);
                    break;

                case "action-firmware-update":
					intent = new Intent(this, typeof(BleDeviceUpgradeActivity));
					intent.PutExtra(Parameters.PlantId, plant.Id);
					intent.PutExtra(Parameters.DeviceId, button.Id);
					intent.PutExtra(Parameters.DeviceTag, button.Tag);
					intent.PutExtra(Parameters.DeviceAddress, button.Address);
                    // Firmware update is started as a non-forced upgrade.
                    intent.PutExtra(Parameters.DeviceIsForcedUpgrade, false);

                    StartActivity(intent);
                    break;

                case "action-delete":
                    // The dialog answers through IOkCancel, which runs Ok or Cancel on this
                    // activity.
                    OkCancelDialogFragment.Create(this, Resource.String.finder_button_remove_dialog_title, Resource.String.finder_button_remove_dialog_text, Resource.String.ok, Resource.String.cancel).Show(SupportFragmentManager, "DIALOG");
                    break;
            }
        }

        /// <summary>
        /// Confirmed delete removes the button only from the local database, then marks and pushes
        /// the plant before closing; no BLE command is sent here.
        /// </summary>
        public async void Ok()
        {
            using (var db = Platform.GetDatabase(this))
            {
                await db.DeleteDevice(button.Id);
                await db.MarkPlantForSync(plantHandle);
            }

            await Common.LanviVex.UpdatePlant(new global::LantaTix.Platform(this), plantHandle);

            Finish();
        }

        public void Cancel()
        {
        }
    }
}
