/*
 * Tells the user that an upgrade is required. The message is formatted with the device's current
 * version and the offered version from the arguments, each 0 when missing.
 */
using System;
using Android.Widget;
using LantaTix.Configurations;

namespace LantaTix
{
    public class BleDeviceUpgradeForcedUpgradeFragment : CommonStepPictureFragment<BleDeviceUpgradeActivity>
    {
        protected override void SetupView(Android.Views.View view)
        {
            base.SetupView(view);

            var deviceFirmware = Arguments.GetInt(Parameters.DeviceFirmwareVersion, 0);
            var updateFirmware = Arguments.GetInt(Parameters.UpdateFirmwareVersion, 0);

            Title.SetText(Resource.String.device_upgrade_need_upgrade_title);
            Text.Text = string.Format(Activity.Resources.GetString(Resource.String.device_upgrade_forced_message),
                deviceFirmware, updateFirmware);

            SetImageResource(Resource.Drawable.device_upgrading);
        }
    }
}
