/*
 * Lets the user pick the channel values for a scenario on a 13xx device and passes them to
 * Manager.ConfigureNext. Ch1Function and HasChannel2 must be set before SetupView runs, because
 * they choose the channel-1 list and whether channel 2 is shown. A stored scenario configuration
 * preselects the spinners: value 1 selects position 0, 0 selects 1, and 255 selects 2. On Next,
 * positions map back: 0 gives 1, 1 gives 0, and 2 or no selection gives -1.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using LantaTix.Common;
using LantaTix.Configurations;
using Newtonsoft.Json;
using System;

namespace LantaTix
{
    public class Scenario13ConfigurationFragment : BaseFragment<ScenarioActivity>
    {
        Button next;

        Spinner channel1;
        Spinner channel2;

        public Device13xxFunction Ch1Function { get; set; }
        public bool HasChannel2 { get; set; }

        protected override int ViewResourceId => Resource.Layout.Scenario13Configuration;

        protected override void SetupView(View view)
        {
            next = view.FindViewById<Button>(Resource.Id.buttonNext);
            next.Click += HandleNextClick;

            // A function tagged "TP" uses a different channel-1 list. Channel 2 always uses
            // channel1Values.
            var resource = Ch1Function.Tag == "TP" ? Resource.Array.channel1Values2 : Resource.Array.channel1Values;

            var channel1Adapter = ArrayAdapter.CreateFromResource(Activity, resource, Android.Resource.Layout.SimpleSpinnerItem);
            channel1Adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);

            channel1 = view.FindViewById<Spinner>(Resource.Id.spinnerChannel1);
            channel1.Adapter = channel1Adapter;

            channel2 = view.FindViewById<Spinner>(Resource.Id.spinnerChannel2);

            // Without channel 2, the spinner gets no adapter, so its SelectedItemPosition is -1.
            // GetChannelValue turns that into -1.
            if (HasChannel2)
            {
                var channel2Adapter = ArrayAdapter.CreateFromResource(Activity, Resource.Array.channel1Values, Android.Resource.Layout.SimpleSpinnerItem);
                channel2Adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                channel2.Adapter = channel2Adapter;
            }
            else
            {
                // Invisible hides the views but keeps their layout space.
                view.FindViewById(Resource.Id.textViewChannel2Label).Visibility = ViewStates.Invisible;
                channel2.Visibility = ViewStates.Invisible;
            }

            // For "TP", channel 2 is hidden with Gone, which also removes its space. If
            // HasChannel2 is true, the spinner keeps its adapter and its hidden selection is still
            // sent on Next.
            if (Ch1Function.Tag == "TP")
            {
                view.FindViewById<TextView>(Resource.Id.textViewChannel1Label).SetText(Resource.String.channel);
                UXUtils.SetVisible(view.FindViewById<TextView>(Resource.Id.textViewChannel2Label), false, ViewStates.Gone);
                UXUtils.SetVisible(channel2, false, ViewStates.Gone);
            }

            if (Activity is ScenarioActivity activity)
            {
                var config = activity.Scenario.Scenario.Configuration;

                if (config != null)
                {
                    var js = JsonConvert.DeserializeObject<ScenarioConfiguration>(config);

                    // Values other than 0, 1 and 255 leave the spinner at its default position.
                    switch(js.Channel1)
                    {
                        case 0:
                            channel1.SetSelection(1);
                            break;
                        case 1:
                            channel1.SetSelection(0);
                            break;
                        case 255:
                            channel1.SetSelection(2);
                            break;
                    }

                    switch (js.Channel2)
                    {
                        case 0:
                            channel2.SetSelection(1);
                            break;
                        case 1:
                            channel2.SetSelection(0);
                            break;
                        case 255:
                            channel2.SetSelection(2);
                            break;
                    }
                }
            }
        }

        private void HandleNextClick(object sender, EventArgs e)
        {
            Manager.ConfigureNext(GetChannelValue(channel1.SelectedItemPosition), GetChannelValue(channel2.SelectedItemPosition));
        }

        /// <summary>
        /// Inverse of the preselection switch, with position 2 (stored as 255) reported as -1.
        /// </summary>
        private int GetChannelValue(int spinnerPosition)
        {
            switch(spinnerPosition)
            {
                // No selection, as with the adapter-less channel 2 spinner.
                case -1:
                    return -1;

                case 0:
                    return 1;

                case 1:
                    return 0;

                case 2:
                    return -1;

                default:
                    // Any other position throws.
                    throw new IndexOutOfRangeException();
            }
        }
    }
}
