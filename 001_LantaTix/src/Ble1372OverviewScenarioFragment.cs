/*
 * Lists scenarios in a RecyclerView and receives the adapter's click and delete callbacks through
 * ScenarioListAdapter.IScenarioManager. Each callback is forwarded to the hosting activity, which
 * must be a Ble1372OverviewActivity because each one casts Activity to that type. The activity
 * supplies the items through UpdateUI once the view exists.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
    public class Ble1372OverviewScenarioFragment : Android.Support.V4.App.Fragment, ScenarioListAdapter.IScenarioManager
    {
        private RecyclerView list;
        private LinearLayoutManager layoutManager;
        private ScenarioListAdapter adapter;

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            var root = inflater.Inflate(Resource.Layout.Ble1372OverviewScenarioFragment, container, false);

            this.adapter = new ScenarioListAdapter(this);
            this.layoutManager = new LinearLayoutManager(this.Activity);
            this.list = root.FindViewById<RecyclerView>(Resource.Id.list);
            this.list.HasFixedSize = true;
            this.list.SetLayoutManager(layoutManager);
            this.list.SetAdapter(adapter);

            return root;
        }

        /// <summary>
        /// Ignored when called before OnCreateView has built the adapter, or with a null sequence,
        /// so the previously shown items stay in place.
        /// </summary>
        public void UpdateUI(IEnumerable<ScenarioInfo> scenarios)
		{
			if (this.adapter != null && scenarios != null)
			{
                this.adapter.SetItems(scenarios);
            }
        }

        void ScenarioListAdapter.IScenarioManager.ScenarioClick(ScenarioInfo item)
        {
            ((Ble1372OverviewActivity)this.Activity).EditScenario(item);
        }

        /// <summary>
        /// The interface method returns nothing, so the adapter gets no task to wait on, and the
        /// deletion finishes after this method has returned to it.
        /// </summary>
        async void ScenarioListAdapter.IScenarioManager.ScenarioDelete(ScenarioInfo item)
        {
            await ((Ble1372OverviewActivity)this.Activity).DeleteScenario(item);
        }
    }
}
