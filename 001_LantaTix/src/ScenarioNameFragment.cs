/*
 * First wizard step: a name field and a Next button that passes the typed text to the host
 * ScenarioActivity's NameNext. UpdateView fills the field once the scenario is loaded.
 */
using System;
using Android.App;
using Android.Widget;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using AndroidX.Fragment.App;

namespace LantaTix
{
    public class ScenarioNameFragment : BaseFragment<ScenarioActivity>
    {
        private Button next;
        private TextView name;

        protected override int ViewResourceId => Resource.Layout.fragment_scenario_name;

        protected override void SetupView(View view)
        {
            name = view.FindViewById<TextView>(Resource.Id.name);
            next = view.FindViewById<Button>(Resource.Id.next);

            next.Click += (sender, e) =>
            {
                Manager.NameNext(name.Text);
            };
        }

        public void UpdateView(Common.ScenarioInfo scenario)
        {
            var defaultNameFormat = Resources.GetString(Resource.String.ScenarioDefaultTitleFormat);
            // Only a null name falls back to the default title with the scenario index; an empty
            // name is shown empty.
            name.Text = scenario.Scenario.Name ?? string.Format(defaultNameFormat, scenario.Scenario.Index);
        }
    }
}
