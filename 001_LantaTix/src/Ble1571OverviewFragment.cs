/*
 * Provides the three pages of the 1571 overview screen, plus helpers that show a channel function.
 * Each fragment inflates its layout and wires its buttons to public methods of the host
 * Ble1571OverviewActivity through a cast. The activity fills each page later by calling its
 * UpdateUI. The channel page shows decoded settings and sends test presses on touch. The device
 * page renames, removes or resets the device. The scenario page lists scenarios and forwards
 * clicks and deletes. Ble1571Helpers builds resource names and an asset path from a function tag.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix {
    public class Ble1571OverviewFragment : Fragment {
        /// <summary>
        /// Read from the fragment arguments. It stays 0 when no arguments are set.
        /// </summary>
        int channel;
        Button configure;
        Button buttons;
        Button test;
        View buttonsGroup;
        TextView name;
        TextView functionName;
        TextView dimOnOff;
        TextView dimMin;
        TextView dimRegulation;
        TextView dimScene;
        TextView functionMemory;
        TextView functionBlackout;
        TextView masterKeyError;
        ImageView functionImage;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
            var view = inflater.Inflate(Resource.Layout.Ble1571OverviewFragment, container, false);
            if (Arguments != null) {
                channel = Arguments.GetInt(Parameters.DeviceChannel);
            }
            functionImage = view.FindViewById<ImageView>(Resource.Id.functionImage);
            buttonsGroup = view.FindViewById<View>(Resource.Id.buttonsGroup);
            configure = view.FindViewById<Button>(Resource.Id.configure);
            buttons = view.FindViewById<Button>(Resource.Id.buttons);
            test = view.FindViewById<Button>(Resource.Id.test);
            name = view.FindViewById<TextView>(Resource.Id.name);
            functionName = view.FindViewById<TextView>(Resource.Id.functionName);
            dimOnOff = view.FindViewById<TextView>(Resource.Id.dimOnOff);
            dimMin = view.FindViewById<TextView>(Resource.Id.dimMin);
            dimRegulation = view.FindViewById<TextView>(Resource.Id.dimRegulation);
            dimScene = view.FindViewById<TextView>(Resource.Id.dimScene);
            functionMemory = view.FindViewById<TextView>(Resource.Id.functionMemory);
            functionBlackout = view.FindViewById<TextView>(Resource.Id.functionBlackout);
            masterKeyError = view.FindViewById<TextView>(Resource.Id.deviceAssociatedError);
            buttons.Click += (sender, args) => {
                (Activity as Ble1571OverviewActivity).AssociateButton(channel);
            };
            configure.Click += (sender, args) => { 
                (Activity as Ble1571OverviewActivity).Configure(channel); 
            };
            // Uses a raw touch listener rather than a click so that press and release can be sent
            // separately.
            test.Touch += HandleTestTouch;
            return view;
        }

        /// <summary>
        /// A null data argument throws before anything else is checked.
        /// </summary>
        public void UpdateUI(Device15xxData data, int buttonsCount) {
            if (data == null) throw new ArgumentNullException(nameof(data));
            // Views exist only after OnCreateView, so an earlier call is ignored. The activity
            // calls again when the page is selected.
            if (name == null) return;
            var function = data.GetFunction("1571", channel);
            // Only channel 1 has a stored name; any other channel shows an empty name.
            name.Text = channel == 1 ? data.Ch1Name : "";
            test.SetText(channel == 1 ? Resource.String.device_overview_test_session : Resource.String.device_overview_test_channel);
            buttons.Text = string.Format(Activity.Resources.GetString(Resource.String.device_buttons_button), buttonsCount);
            dimMin.Text = data.GetF1(channel).ToString();
            dimOnOff.Text = data.GetDimOnoff(channel).ToString();
            // Regulation and scene are shown 1-based: a stored 0 is displayed as 1.
            dimRegulation.Text = (data.GetDimRegulation(channel) + 1).ToString();
            dimScene.Text = (data.GetDimScene(channel) + 1).ToString();
            functionMemory.Text = Resources.GetString(data.GetMemory(channel) ? Resource.String.yes : Resource.String.no);
            functionBlackout.Text = Resources.GetString(data.GetBlackout(channel) ? Resource.String.yes : Resource.String.no);

            var functionNameString = Ble1571Helpers.GetFunctionName(Activity, function);
            // When no string resource exists for the tag, the name falls back to the tag itself,
            // so the label shows the tag twice.
            functionName.Text = function.Tag + " - " + functionNameString;
            using (new Platform(Activity)) {
            }
            Ble1571Helpers.DisplayFunction(Activity, functionImage, null, function);
            // The buttons show only when the master key was accepted. The error text takes the
            // opposite visibility.
            UXUtils.SetVisible(buttonsGroup, ((Ble1571OverviewActivity)Activity).HasMasterKey, ViewStates.Gone);
            UXUtils.SetOppositeVisibility(masterKeyError, buttonsGroup, ViewStates.Gone);
        }

        void HandleTestTouch(object sender, View.TouchEventArgs e) {
            // Down sends a press. Up or Cancel sends a release, so an interrupted gesture still
            // ends with a release.
            if (e.Event.Action == MotionEventActions.Down) {
                (Activity as Ble1571OverviewActivity).SendTest(channel, true);
                e.Handled = true;
            }
            if (e.Event.Action == MotionEventActions.Up || e.Event.Action == MotionEventActions.Cancel) {
                (Activity as Ble1571OverviewActivity).SendTest(channel, false);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Settings page: its three buttons forward the typed name, a remove, or a reset to the
    /// activity.
    /// </summary>
    public class Ble1571OverviewDeviceFragment : Fragment {
        Button save;
        Button remove;
        Button reset;
        EditText name;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
            var view = inflater.Inflate(Resource.Layout.Ble1571OverviewDeviceFragment, container, false);
            name = view.FindViewById<EditText>(Resource.Id.name);
            save = view.FindViewById<Button>(Resource.Id.save);
            remove = view.FindViewById<Button>(Resource.Id.remove);
            reset = view.FindViewById<Button>(Resource.Id.reset);
            save.Click += (sender, args) => {
                (Activity as Ble1571OverviewActivity).UpdateDeviceName(name.Text);
            };
            remove.Click += (sender, args) => { 
                (Activity as Ble1571OverviewActivity).RemoveDevice(); 
            };
            reset.Click += (sender, args) => {
                (Activity as Ble1571OverviewActivity).ResetDevice();
            };
            return view;
        }

        /// <summary>
        /// Does nothing until the view is created, because name is set in OnCreateView.
        /// </summary>
        public void UpdateUI(Device device) {
            if (name != null) {
                name.Text = device.Name;
            }
        }
    }

    /// <summary>
    /// Scenario page. It implements the adapter's manager interface so row clicks and deletes reach
    /// the activity.
    /// </summary>
    public class Ble1571OverviewScenarioFragment : Fragment, ScenarioListAdapter.IScenarioManager {
        Android.Support.V7.Widget.RecyclerView list;
        Android.Support.V7.Widget.LinearLayoutManager layoutManager;
        ScenarioListAdapter adapter;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
            var view = inflater.Inflate(Resource.Layout.Ble1571OverviewScenarioFragment, container, false);
            adapter = new ScenarioListAdapter(this);
            layoutManager = new Android.Support.V7.Widget.LinearLayoutManager(Activity);
            list = view.FindViewById<Android.Support.V7.Widget.RecyclerView>(Resource.Id.list);
            list.HasFixedSize = true;
            list.SetLayoutManager(layoutManager);
            list.SetAdapter(adapter);
            return view;
        }

        public void UpdateUI(System.Collections.Generic.IEnumerable<ScenarioInfo> scenarios) {
            // Ignores calls made before the view exists and any null list.
            if (adapter != null && scenarios != null) {
                adapter.SetItems(scenarios);
            }
        }

        void ScenarioListAdapter.IScenarioManager.ScenarioClick(ScenarioInfo item) {
            (Activity as Ble1571OverviewActivity).EditScenario(item);
        }

        /// <summary>
        /// Awaits the activity's delete, which writes to the device before removing the scenario
        /// locally.
        /// </summary>
        async void ScenarioListAdapter.IScenarioManager.ScenarioDelete(ScenarioInfo item) {
            await (Activity as Ble1571OverviewActivity).DeleteScenario(item);
        }
    }

    /// <summary>
    /// Turns a function tag into display text and an image. When no resource matches, the tag
    /// itself is used as the text.
    /// </summary>
    public static class Ble1571Helpers {
        public static string GetFunctionName(Context context, Device15xxFunction function) {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (function == null) throw new ArgumentNullException(nameof(function));
            // GetIdentifier returns 0 when no resource has that name, and the tag is used in that
            // case.
            var functionIdentifier = context.Resources.GetIdentifier("device_1571_function_name_" + function.Tag, "string", context.PackageName);
            string functionName = functionIdentifier > 0 ? context.Resources.GetString(functionIdentifier) : null;
            if (functionName == null) functionName = function.Tag;
            return functionName;
        }

        public static string GetFunctionDescription(Context context, Device15xxFunction function) {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (function == null) throw new ArgumentNullException(nameof(function));
            // Same lookup as GetFunctionName, but with the description prefix and the same
            // fallback to the tag.
            var functionIdentifier = context.Resources.GetIdentifier("device_1571_function_description_" + function.Tag, "string", context.PackageName);
            string functionDesc = functionIdentifier > 0 ? context.Resources.GetString(functionIdentifier) : null;
            if (functionDesc == null) functionDesc = function.Tag;
            return functionDesc;
        }

        public static void DisplayFunction(Context context, ImageView imageView, TextView textView, Device15xxFunction function) {
            if (context == null) throw new ArgumentNullException(nameof(context));
            // A null function leaves both views unchanged, unlike the other helpers, which throw.
            if (function == null) return;
            var functionDescIdentifier = context.Resources.GetIdentifier("device_1571_function_description_" + function.Tag, "string", context.PackageName);
            if (textView != null) {
                textView.Text = GetFunctionDescription(context, function);
            }
            if (imageView != null) {
                // The asset path embeds the tag; a tag T loads ble1571/function_T.png from the
                // packaged assets.
                string fileUri = string.Format("file:///android_asset/ble1571/function_{0}.png", function.Tag);
                Square.Picasso.Picasso.With(context).Load(fileUri).Into(imageView);
            }
        }
    }
}
