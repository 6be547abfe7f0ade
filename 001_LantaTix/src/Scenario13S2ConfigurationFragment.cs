/*
 * Lets the user choose channel 1's behaviour for a scenario from a spinner and, for the dimmer
 * position, a 0 to 100 level set with a seek bar and plus/minus buttons. Spinner position 0 maps
 * to channel value 1, position 1 to 0, and position 2 is the dimmer, whose level travels
 * separately. SetChannelValue enables or disables the level controls and remembers the last level.
 * SetPercentile clamps the level and labels it, and Next passes both values to
 * Manager.ConfigureNext. Any saved scenario JSON preselects the spinner and the level.
 */
using System;
using System.Linq;
using Android.Widget;
using LantaTix.Common;
using Android.Views;
using Android.Graphics;
using Android.Bluetooth;
using Android.OS;
using LantaTix.Configurations;
using Newtonsoft.Json;

namespace LantaTix
{
	public class Scenario13S2ConfigurationFragment : BaseFragment<ScenarioActivity>
    {
        private Button next;
        private Button percentileInc;
        private Button percentileDec;

        private Spinner channel1;
        private TextView percentileValue;
        private SeekBar percentile;
        private int lastPercentile;

        public Device13xxFunction Ch1Function { get; set; }
        protected override int ViewResourceId => Resource.Layout.fragment_scenario_13s2_configuration;

        protected override void SetupView(View view)
        {
            next = view.FindViewById<Button>(Resource.Id.next);

            // Next button
            next.Click += HandleNextClick;

            // Channel 1
            var spinnerChoices = Resource.Array.scenario_ch1_function_values;
            var channelsAdapter = ArrayAdapter.CreateFromResource(Activity, spinnerChoices, Android.Resource.Layout.SimpleSpinnerItem);
            channelsAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);

            channel1 = view.FindViewById<Spinner>(Resource.Id.channel1);
            channel1.Adapter = channelsAdapter;
            // Choosing an item drives whether the level controls are enabled; position 2 means the
            // dimmer throughout this class.
            channel1.ItemSelected += (sender, e) => SetChannelValue(e.Position);

            // Percentile seekBar and text
            percentile = view.FindViewById<SeekBar>(Resource.Id.percentile);
            // The range of 0 to 100 matches the clamp in SetPercentile.
            percentile.Max = 100;
            // A drag is applied only when it ends, going through SetPercentile so the label
            // updates.
            percentile.StopTrackingTouch += (sender, e) => SetPercentile(percentile.Progress);
            percentileValue = view.FindViewById<TextView>(Resource.Id.percentile_value);

            // Percentile buttons
            percentileInc = view.FindViewById<Button>(Resource.Id.percentile_inc);
            // The buttons step by one and SetPercentile clamps the result, so pressing plus at 100
            // tries 101 and stays at 100.
            percentileInc.Click += (sender, e) => SetPercentile(percentile.Progress + 1);
            percentileDec = view.FindViewById<Button>(Resource.Id.percentile_dec);
            percentileDec.Click += (sender, e) => SetPercentile(percentile.Progress - 1);

            // Pre populate fields if scenario configuration is available
            if (Activity is ScenarioActivity scenarioActivity && scenarioActivity.Scenario.Scenario.Configuration != null)
            {
                // A stored 0 selects position 1 and a stored 1 selects position 0, the inverse of
                // GetChannelValue; any other value selects the dimmer.
                var configuration = JsonConvert.DeserializeObject<ScenarioConfiguration>(scenarioActivity.Scenario.Scenario.Configuration);

                switch (configuration.Channel1)
                {
                    case 0:
                        channel1.SetSelection(1);
                        break;
                    case 1:
                        channel1.SetSelection(0);
                        break;
                    default: // Dimmer
                        channel1.SetSelection(2);
                        // The low 7 bits give the level, e.g. 178 & 0x7F = 50. SetChannelValue(2)
                        // then moves the seek bar to it and enables the controls.
                        var value = configuration.Channel1 & 0x7F;
                        lastPercentile = value;
                        SetChannelValue(2);
                        break;
                }
            }
        }

        /// <summary>
        /// The dimmer restores the remembered level and enables the controls. Any other position
        /// saves the current level into lastPercentile and then zeroes and disables the controls.
        /// So going from the dimmer at 40 to position 0 and back shows 40 again. SetPercentile then
        /// refreshes the label.
        /// </summary>
        private void SetChannelValue(int spinnerPosition)
        {
            if (spinnerPosition == 2) // Dimmer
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

        private void SetPercentile(int value)
        {
            // Values outside 0 to 100 are clamped, e.g. minus at 0 gives -1, which becomes 0.
            value = Math.Max(0, Math.Min(100, value));

            // Set seekbar position
            percentile.Progress = value;

            // The label is blank unless the dimmer is selected.
            if (channel1.SelectedItemPosition != 2) // not dimmer
            {
                percentileValue.Text = string.Empty;
            }
            else
            {
                // Ovveride 0 & 100 to OFF & ON
                if (value == 0)
                    percentileValue.SetText(Resource.String.scenario_ch_off);
                else if (value == 100)
                    percentileValue.SetText(Resource.String.scenario_ch_on);
                else
                    percentileValue.Text = $"{value} %";
            }
        }

        private void HandleNextClick(object sender, EventArgs e)
        {
            var channel1Value = GetChannelValue(channel1.SelectedItemPosition);

            // The level is sent only for the dimmer, otherwise -1. For the dimmer the channel
            // value itself is -1, so a dimmer at 30 sends (-1, 30).
            Manager.ConfigureNext(channel1Value, channel1.SelectedItemPosition == 2 ? percentile.Progress : -1);
        }

        /// <summary>
        /// Converts spinner positions to channel values, the inverse of the preset in SetupView;
        /// positions beyond 2 throw IndexOutOfRangeException.
        /// </summary>
        private int GetChannelValue(int spinnerPosition)
        {
            switch (spinnerPosition)
            {
                case -1: // nothing selected
                    return -1;
                case 0:
                    return 1;
                case 1:
                    return 0;
                case 2:  // Dimmer
                    return -1;
                default:
                    throw new IndexOutOfRangeException();
            }
        }
    }
}
