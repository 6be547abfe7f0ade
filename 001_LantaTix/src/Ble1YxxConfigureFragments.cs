/*
 * Defines the fragments that the button-configuration activity shows for each step. Five of them
 * are picture steps that set a title, text and image. Four of those format a device-specific
 * label, looked up from the tag in Arguments, into string resources. The mode-selection fragment
 * connects four radio buttons to the activity's SetButtonConfiguration and presets them from the
 * modes passed as arguments.
 */
using System;
using Android.Bluetooth;
using Android.Views;
using Android.Widget;
using LantaTix.Common;
using Java.Util;

namespace LantaTix
{
    public class Ble1YxxConfigureSearchFragment : CommonStepPictureFragment<Ble1YxxConfigureActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);
            // The tag may be an empty string when the activity had no device info. The search step
            // formats with the "refN" label, while the configure, done and error steps use "ref1".
            var tag = Arguments.GetString(Parameters.DeviceTag);

            using (var platform = new Platform(Activity))
            {
                Title.Text = string.Format( Activity.Resources.GetString(Resource.String.fragment_ble_1yxx_configure_search_title), UXBleDeviceUtils.GetDeviceString(platform, tag, "refN"));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.fragment_ble_1yxx_configure_search_text), UXBleDeviceUtils.GetDeviceString(platform, tag, "refN"));
            }
            SetImageResource(Resource.Drawable.ic_step_search);
        }
    }

    public class Ble1YxxConfigureButtonPressFragment : CommonStepPictureFragment<Ble1YxxConfigureActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);
            // The only picture step without a device label: its title and text come straight from
            // resources.
            Title.SetText(Resource.String.fragment_ble_1yxx_configure_button_press_title);
            Text.SetText(Resource.String.fragment_ble_1yxx_configure_button_press_text);
            SetImageResource(Resource.Drawable.ic_step_button_ref1);
        }
    }

    public class Ble1YxxConfigureConfigureFragment : CommonStepPictureFragment<Ble1YxxConfigureActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);
            var tag = Arguments.GetString(Parameters.DeviceTag);

            using (var platform = new Platform(Activity))
            {
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.fragment_ble_1yxx_configure_configure_title), UXBleDeviceUtils.GetDeviceString(platform, tag, "ref1"));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.fragment_ble_1yxx_configure_configure_text), UXBleDeviceUtils.GetDeviceString(platform, tag, "ref1"));
            }
            SetImageResource(Resource.Drawable.findercicon);
        }
    }

    public class Ble1YxxConfigureDoneFragment : CommonStepPictureFragment<Ble1YxxConfigureActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);
            var tag = Arguments.GetString(Parameters.DeviceTag);

            using (var platform = new Platform(Activity))
            {
                // Uses the same pattern as the search step, but with the "ref1" label and a
                // success image.
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.fragment_ble_1yxx_configure_done_title), UXBleDeviceUtils.GetDeviceString(platform, tag, "ref1"));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.fragment_ble_1yxx_configure_done_text), UXBleDeviceUtils.GetDeviceString(platform, tag, "ref1"));
            }
            SetImageResource(Resource.Drawable.ic_step_success);
        }
    }

    public class Ble1YxxConfigureErrorFragment : CommonStepPictureFragment<Ble1YxxConfigureActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);
            var tag = Arguments.GetString(Parameters.DeviceTag);

            using (var platform = new Platform(Activity))
            {
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.fragment_ble_1yxx_configure_error_title), UXBleDeviceUtils.GetDeviceString(platform, tag, "ref1"));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.fragment_ble_1yxx_configure_error_text), UXBleDeviceUtils.GetDeviceString(platform, tag, "ref1"));
            }
            SetImageResource(Resource.Drawable.ic_step_error_ref1);
        }
    }

    public class Ble1YxxConfigure1YP2ConfigurationFragment : BaseFragment<Ble1YxxConfigureActivity>
    {
        public const string ParameterButton1Mode = "Button1Mode";
        public const string ParameterButton2Mode = "Button2Mode";

        /// <summary>
        /// Uses its own layout instead of the picture-step base used by the other steps.
        /// </summary>
        protected override int ViewResourceId => Resource.Layout.fragment_ble_configure_1yp2_configuration;

        protected override void SetupView(View view)
        {
            var radioButton1UseM = view.FindViewById<RadioButton>(Resource.Id.radioButton1UseM);
            var radioButton1UseC = view.FindViewById<RadioButton>(Resource.Id.radioButton1UseC);
            var radioButton2UseM = view.FindViewById<RadioButton>(Resource.Id.radioButton2UseM);
            var radioButton2UseC = view.FindViewById<RadioButton>(Resource.Id.radioButton2UseC);

            // Mode 0 is the M option and mode 1 the C option for each button; these are the values
            // kept in button1Mode and button2Mode and written to the device.
            radioButton1UseM.CheckedChange += (sender, args) => CheckedChange(button: 1, mode: 0, args);
            radioButton1UseC.CheckedChange += (sender, args) => CheckedChange(button: 1, mode: 1, args);
            radioButton2UseM.CheckedChange += (sender, args) => CheckedChange(button: 2, mode: 0, args);
            radioButton2UseC.CheckedChange += (sender, args) => CheckedChange(button: 2, mode: 1, args);

            // The handlers are attached before the preset, so toggling a C option fires
            // CheckedChange and sends mode 1 back to the activity. When an argument is 0 or
            // absent, nothing is toggled and the layout's initial check state is kept.
            if (Arguments != null)
            {
                if (Arguments.GetInt(ParameterButton1Mode, 0) == 1)
                    radioButton1UseC.Toggle();

                if (Arguments.GetInt(ParameterButton2Mode, 0) == 1)
                    radioButton2UseC.Toggle();
            }
        }

        /// <summary>
        /// Unchecked events are ignored, so only the option that becomes selected is reported to
        /// the activity.
        /// </summary>
        private void CheckedChange(int button, int mode, CompoundButton.CheckedChangeEventArgs args)
        {
            if (args.IsChecked)
                Manager.SetButtonConfiguration(button, mode);
        }
    }
}
