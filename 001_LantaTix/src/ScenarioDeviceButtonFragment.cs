/*
 * Inflates the device-button step of a scenario flow and hands both buttons to Manager. Skip calls
 * DeviceButtonNext(true) and Next calls DeviceButtonNext(false), so this step keeps no state of
 * its own.
 */
using Android.Content;
using Android.OS;
using Android.App;
using Android.Views;
using Android.Widget;

namespace LantaTix
{
    public class ScenarioDeviceButtonFragment : BaseFragment<ScenarioActivity>
    {
        Button next;
        Button skip;

        protected override int ViewResourceId
        {
            get
            {
                return Resource.Layout.ScenarioDeviceButtonFragment;
            }
        }

        protected override void SetupView(View view)
        {
            next = view.FindViewById<Button>(Resource.Id.Next);
            skip = view.FindViewById<Button>(Resource.Id.ScenarioDeviceButtonFragmentSkip);

            skip.Click += (sender, e) => Manager.DeviceButtonNext(true);
            next.Click += (sender, e) => Manager.DeviceButtonNext(false);
        }
    }
}
