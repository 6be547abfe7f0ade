/*
 * Lists the scenarios stored for one device and routes a tap to the right screen. Each resume
 * reloads the device from the DeviceId intent extra and reads its scenarios from the database.
 * UpdateUI then pushes them into the adapter. The adapter calls back through
 * IScenarioManager.ScenarioClick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;

using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class BleScenarioActivity : BaseBleActivity, ScenarioListAdapter.IScenarioManager
    {
        Toolbar toolbar;
        RecyclerView list;
        LinearLayoutManager layoutManager;
        ScenarioListAdapter adapter;

        /// <summary>
        /// Filled by UpdateData, and stays null until the first resume completes.
        /// </summary>
        List<ScenarioInfo> scenarios;
        ScenarioInfo scenarioToDelete;

        public Device Device { get; private set; }
        public DeviceInfo DeviceInfo { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.automations);

            SetupData();
            SetupUI();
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

        protected async override void OnResume()
        {
            base.OnResume();

            await UpdateData();

            UpdateUI();
        }

        /// <summary>
        /// The scenarios are loaded by the device handle, so the device must be loaded first. The
        /// value 8 is passed to the database call unchanged.
        /// </summary>
        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                Device = await db.LoadDevice(this.Intent.GetIntExtra(Parameters.DeviceId, 0));
                DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);

                scenarios = await db.ListScenariosByDeviceHandle(Device.Handle, 8);
            }
        }

        /// <summary>
        /// Guards against UpdateData not having run yet, in which case the adapter is left as it
        /// is.
        /// </summary>
        private void UpdateUI()
        {
            if (adapter != null && scenarios != null)
            {
                adapter.SetItems(this.scenarios);
            }

        }

        /// <summary>
        /// The adapter and layout manager are created before SetupUI, which attaches them to the
        /// RecyclerView.
        /// </summary>
        private void SetupData()
        {
            adapter = new ScenarioListAdapter(this);
            layoutManager = new LinearLayoutManager(this);
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = FindViewById<Toolbar>(Resource.Id.appbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            list = FindViewById<RecyclerView>(Resource.Id.data_list);
            list.HasFixedSize = true;
            list.SetLayoutManager(layoutManager);
            list.SetAdapter(adapter);

            SupportActionBar.SetTitle(Resource.String.device_automations_title);
        }

        /// <summary>
        /// A scenario that exists and has a virtual button opens its overview screen. Any other
        /// entry, including one that does not exist yet, opens the ScenarioActivity editor with the
        /// same device id and scenario index.
        /// </summary>
        void ScenarioListAdapter.IScenarioManager.ScenarioClick(ScenarioInfo item)
        {
            if (item.Scenario.Exists && item.VirtualButton != null)
            {
                var intent = new Intent(this, typeof(BleScenarioOverviewActivity));
                intent.PutExtra(Parameters.DeviceId, this.Device.Id);
                intent.PutExtra(Parameters.ScenarioIndex, item.Scenario.Index);
                StartActivity(intent);
            }
            else
            {
                var intent = new Intent(this, typeof(ScenarioActivity));
                intent.PutExtra(Parameters.DeviceId, this.Device.Id);
                intent.PutExtra(Parameters.ScenarioIndex, item.Scenario.Index);
                StartActivity(intent);
            }
        }
    }
}
