/*
 * Scenario step for a 1372 device that lets the user choose a setting for each of two channels and
 * passes them to Manager.ConfigureNext. Ch1Function must be set before SetupView runs, because its
 * tag selects the channel 1 option list and, for "TP", hides channel 2 and its label.
 */
using Android.OS;
using Android.Views;
using Android.Widget;

namespace LantaTix
{
    public class Scenario1372ConfigurationFragment : BaseFragment<ScenarioActivity>
    {
        private Button next;

        private Spinner channel1;
        private Spinner channel2;

        public Configurations.Device13xxFunction Ch1Function { get; set; }

        protected override int ViewResourceId => Resource.Layout.ScenarioConfigured1372;

        protected override void SetupView(View view)
        {
            next = view.FindViewById<Button>(Resource.Id.c_general_next);
            next.Click += HandleNextClick;

            // A tag of "TP" gives channel 1 the pressure option list; every other tag uses the
            // standard list shared with channel 2.
            var id = Ch1Function.Tag == "TP"
                ? Resource.Array.channel_option_Pressure_list
                : Resource.Array.channel_option_list;

            var adapter1 = ArrayAdapter.CreateFromResource(Activity, id, Android.Resource.Layout.SimpleSpinnerItem);
            adapter1.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            channel1 = view.FindViewById<Spinner>(Resource.Id.c_general_channel1);
            channel1.Adapter = adapter1;

            var adapter2 = ArrayAdapter.CreateFromResource(Activity, Resource.Array.channel_option_list, Android.Resource.Layout.SimpleSpinnerItem);
            adapter2.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            channel2 = view.FindViewById<Spinner>(Resource.Id.c_general_channel2);
            channel2.Adapter = adapter2;

            if (Ch1Function.Tag == "TP") {
                view.FindViewById<TextView>(Resource.Id.c_general_z).SetVisible(false);
                channel2.SetVisible(false);
            }
        }

        private void HandleNextClick(object sender, System.EventArgs e)
        {
            // Channel 2's position is read even when the spinner is hidden for "TP".
            Manager.ConfigureNext(GetChannelValue(channel1.SelectedItemPosition), GetChannelValue(channel2.SelectedItemPosition));
        }

        /// <summary>
        /// Maps positions 0, 1 and 2 to 1, 0 and -1. Any other position throws, so both option
        /// lists must keep these three entries in this order.
        /// </summary>
        private int GetChannelValue(int spinnerPosition)
        {
            switch(spinnerPosition) {
            case 0:
                return 1;
            case 1:
                return 0;
            case 2:
                return -1;
            default:
                throw new System.IndexOutOfRangeException();
            }
        }
    }
}
