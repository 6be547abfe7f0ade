/*
 * Shows the device's firmware version, followed by either the update offer or the no-update
 * message with the offered version.
 */
using System;
using Android.Widget;
using LantaTix.Configurations;

namespace LantaTix
{
    public class BleDeviceUpgradeShowVersionFragment : CommonStepPictureFragment<BleDeviceUpgradeActivity>
    {
        protected override void SetupView(Android.Views.View view)
        {
            base.SetupView(view);

            var deviceFirmware = Arguments.GetInt(Parameters.DeviceFirmwareVersion, 0);
            var updateFirmware = Arguments.GetInt(Parameters.UpdateFirmwareVersion, 0);

            // A version of 0 is shown as TEST rather than as a number.
            Title.Text = string.Format(Activity.Resources.GetString(Resource.String.device_upgrade_update_title),
                deviceFirmware == 0 ? "TEST" : deviceFirmware.ToString());

            // The no-update message is chosen when the device version is at least the offered one:
            // device 12 with offer 12, or any device when the offer is 0 because nothing was
            // found.
            Text.Text = string.Format(deviceFirmware >= updateFirmware ?
                Activity.Resources.GetString(Resource.String.device_upgrade_no_update_message) :
                Activity.Resources.GetString(Resource.String.device_upgrade_update_message),
                updateFirmware == 0 ? "TEST" : updateFirmware.ToString());

            SetImageResource(Resource.Drawable.device_upgrading);
        }
    }
}
