/*
 * Shows the search step, naming the device type in the title and message.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
    public class BleDeviceUpgradeSearchFragment : CommonStepPictureFragment<BleDeviceUpgradeActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            var deviceTag = Arguments.GetString(Parameters.DeviceTag);

            using (var platform = new Platform(Activity))
            {
                // The name comes from the device tag in the arguments. If the lookup returns null,
                // string.Format prints the null name as empty.
                var deviceInfo = LanviVex.GetDevice(platform, deviceTag);

                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.device_upgrade_search_title), deviceInfo?.Name);
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.device_upgrade_search_message), deviceInfo?.Name);
            }

            SetImageResource(Resource.Drawable.device_searching);
        }
    }
}
