/*
 * Lets the user pick the channel-1 value for a scenario on a 15xx device, plus a percentage when
 * the third option is chosen, and passes both to Manager.ConfigureNext. The seek bar is offset by
 * Min: progress runs from 0 to 100 minus Min, and the reported percent is progress plus Min, so
 * Min must be set before SetupView. A stored value of 0 or 1 preselects positions 1 or 0. Any
 * other stored value selects position 2 and restores the percent from its low seven bits.
 */
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using LantaTix.Common;
using LantaTix.Configurations;
using Newtonsoft.Json;
using System;
using View = Android.Views.View;

namespace LantaTix
{
    public class Scenario15ConfigurationFragment : BaseFragment<ScenarioActivity>
    {
        private Button next;

        private Button percentileInc;
        private Button percentileDec;

        private Spinner channel1;
        private TextView percentileValue;
        private SeekBar percentile;

        /// <summary>
        /// Remembers the seek-bar progress while position 2 is not selected, so switching back
        /// restores it.
        /// </summary>
        private int lastPercentile;

        protected override int ViewResourceId => Resource.Layout.Scenario15Configuration;
        public int Min { get; set; }

        protected override void SetupView(View view)
        {
            next = view.FindViewById<Button>(Resource.Id.buttonNext);
            next.Click += HandleNextClick;

            var channel1Adapter = ArrayAdapter.CreateFromResource(Activity, Resource.Array.channel1Values3, Android.Resource.Layout.SimpleSpinnerItem);
            channel1Adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);

            channel1 = view.FindViewById<Spinner>(Resource.Id.spinnerChannel1);
            channel1.Adapter = channel1Adapter;
            channel1.ItemSelected += (sender, e) => SetChannelValue(e.Position);

            percentile = view.FindViewById<SeekBar>(Resource.Id.seekBarPercentile);
            // For example, Min 10 gives Max 90, so progress 0..90 reports 10..100 %.
            percentile.Max = 100 - Min;
            // Only a release or an Inc/Dec press updates the label. A drag shows the old text
            // until the release.
            percentile.StopTrackingTouch += (sender, e) => SetPercentile(percentile.Progress);

            percentileValue = view.FindViewById<TextView>(Resource.Id.textViewPercentileValue);

            percentileInc = view.FindViewById<Button>(Resource.Id.buttonPercentileInc);
            percentileInc.Click += (sender, e) => SetPercentile(percentile.Progress + 1);

            percentileDec = view.FindViewById<Button>(Resource.Id.buttonPercentileDec);
            percentileDec.Click += (sender, e) => SetPercentile(percentile.Progress - 1);


            if (Activity is ScenarioActivity activity)
            {
                var config = activity.Scenario.Scenario.Configuration;

                if (config != null)
                {
                    var js = JsonConvert.DeserializeObject<ScenarioConfiguration>(config);

                    switch (js.Channel1)
                    {
                        case 0:
                            channel1.SetSelection(1);
                            break;
                        case 1:
                            channel1.SetSelection(0);
                            break;
                        default:
                            channel1.SetSelection(2);

                            var c1 = js.Channel1;
                            // Keeps the low seven bits as the percent. For example, a stored 200
                            // gives 200 & 127 = 72, and with Min 10 the saved progress is 62.
                            var p = 127 & c1;

                            lastPercentile = p - Min;
                            // Applied directly so the restored progress and enabled state hold
                            // even before the spinner reports the selection.
                            SetChannelValue(2);
                            break;
                    }
                }
            }
        }

        private void HandleNextClick(object sender, EventArgs e)
        {
            // The percent is always sent. When position 2 is not selected, progress was forced to
            // 0, so the value sent is Min.
            Manager.ConfigureNext(GetChannelValue(channel1.SelectedItemPosition), GetPercentile());
        }

        /// <summary>
        /// There is no -1 case here, so a spinner with no selection would throw.
        /// </summary>
        private int GetChannelValue(int spinnerPosition)
        {
            switch (spinnerPosition)
            {
                case 0:
                    return 1;

                case 1:
                    return 0;

                case 2:
                    return -1; 

                default:
                    throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Position 2 restores the remembered progress and enables the percent controls. Any other
        /// position saves the progress, zeroes it and disables the controls. SetPercentile then
        /// refreshes the label.
        /// </summary>
        private void SetChannelValue(int spinnerPosition)
        {
            if(spinnerPosition == 2)
            {
                percentile.Progress = lastPercentile;

                percentile.Enabled = true;
                percentileInc.Enabled = true;
                percentileDec.Enabled = true;
            }
            else
            {
                lastPercentile = percentile.Progress;
                percentile.Progress = 0;

                percentile.Enabled = false;
                percentileInc.Enabled = false;
                percentileDec.Enabled = false;
            }

            SetPercentile(percentile.Progress); 
        }

        private int GetPercentile()
        {
            return percentile.Progress + Min;
        }

        private void SetPercentile(int value)
        {
            percentile.Progress = value;
            // The label stays empty unless position 2 is selected, and otherwise shows progress
            // plus Min as a percent.
            percentileValue.Text = channel1.SelectedItemPosition != 2 ? "" : $"{percentile.Progress + Min} %";
        }
    }
}
