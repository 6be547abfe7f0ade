/*
 * Inflates the virtual-button step of a scenario flow; its single Next button only calls
 * Manager.VirtualButtonNext, so the step keeps no state.
 */
using Android.Content;
using Android.OS;
using Android.App;
using Android.Views;
using Android.Widget;

namespace LantaTix
{
    public class ScenarioVirtualButtonFragment : BaseFragment<ScenarioActivity>
    {
        Button next;

        protected override int ViewResourceId
        {
            get
            {
                return Resource.Layout.ScenarioVirtualButtonFragment;
            }
        }

        protected override void SetupView(View view)
        {
            next = view.FindViewById<Button>(Resource.Id.Next);
            next.Click += (sender, e) => Manager.VirtualButtonNext();
        }
    }
}
