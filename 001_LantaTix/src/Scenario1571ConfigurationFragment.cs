/*
 * Scenario step for a 1571 device that pairs an on/off choice with a percentage. The percentage
 * bar is active only when the third spinner option is selected. Otherwise it is reset to 0 and
 * disabled, and its previous position is kept for when that option is chosen again. The bar is
 * offset by Min, so Min must be set before SetupView sizes it.
 */
using Android.OS;
using Android.Views;
using Android.Widget;

namespace LantaTix
{
    public class Scenario1571ConfigurationFragment : BaseFragment<ScenarioActivity>
    {
        private Button next;
        private Button percentileInc;
        private Button percentileDec;

        private Spinner channel1;
        private TextView percentileValue;
        private SeekBar percentile;

        /// <summary>
        /// Bar position saved when leaving the third spinner option and restored when that option
        /// is chosen again.
        /// </summary>
        private int lastPercentile;

        protected override int ViewResourceId => Resource.Layout.ScenarioConfigured1571;

        protected override void SetupView(View view)
        {
            next = view.FindViewById<Button>(Resource.Id.c_general_next);
            next.Click += HandleNextClick;

            var adapter1 = ArrayAdapter.CreateFromResource(Activity, Resource.Array.channel_on_off_list, Android.Resource.Layout.SimpleSpinnerItem);
            adapter1.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            channel1 = view.FindViewById<Spinner>(Resource.Id.c_general_channel1);
            channel1.Adapter = adapter1;
            channel1.ItemSelected += (sender, e) => SetChannelValue(e.Position);

            percentile = view.FindViewById<SeekBar>(Resource.Id.c_1571_percentile_bar);
            // The bar covers only the range above Min. With Min 5, Max is 95, and progress 95
            // means 100 %.
            percentile.Max = 100 - Min;
            percentile.StopTrackingTouch += (sender, e) => SetPercentile(percentile.Progress);
            percentileValue = view.FindViewById<TextView>(Resource.Id.c_1571_percentile_value);
            percentileInc = view.FindViewById<Button>(Resource.Id.c_1571_percentile_plus);
            percentileInc.Click += (sender, e) => SetPercentile(percentile.Progress + 1);
            percentileDec = view.FindViewById<Button>(Resource.Id.c_1571_percentile_minus);
            percentileDec.Click += (sender, e) => SetPercentile(percentile.Progress - 1);
        }

        public int Min { get; set; }

        private void HandleNextClick(object sender, System.EventArgs e)
        {
            // The percentage is sent even when the bar is disabled; the bar is then at 0, so Min
            // itself is passed.
            Manager.ConfigureNext(GetChannelValue(channel1.SelectedItemPosition), GetPercentile());
        }

        /// <summary>
        /// Maps positions 0, 1 and 2 to 1, 0 and -1; any other position throws.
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

        private void SetChannelValue(int spinnerPosition)
        {
            // Only position 2 enables the percentage. The other options save the current position,
            // zero the bar and lock it along with its buttons.
            if (spinnerPosition != 2) {
                lastPercentile = percentile.Progress;
                percentile.Progress = 0;

                percentile.Enabled = false;
                percentileInc.Enabled = false;
                percentileDec.Enabled = false;
            }
            else {
                percentile.Progress = lastPercentile;

                percentile.Enabled = true;
                percentileInc.Enabled = true;
                percentileDec.Enabled = true;
            }

            // Refreshes the label for the new choice, blanking it when the percentage does not
            // apply.
            SetPercentile(percentile.Progress);
        }
 
        private int GetPercentile()
        {
            return percentile.Progress + Min;
        }

        private void SetPercentile(int value)
        {
            // A SeekBar clamps progress to 0..Max, so the plus and minus buttons stop at the ends.
            // The label then reads the clamped progress rather than the value passed in.
            percentile.Progress = value;
            percentileValue.Text = channel1.SelectedItemPosition == 2
                ? string.Format("{0} %", percentile.Progress + Min)
                : "";
        }
    }
}
