/*
 * Shows the transfer step with its title and note. ShowPlaceholderImage sets the banner first,
 * then ShowProgress hides the image and shows the bar at 0%.
 */
using System;
using Android.OS;
using Android.Views;

namespace LantaTix
{
    public class BleDeviceUpgradeProgressFragment : CommonStepProgressFragment<BleDeviceUpgradeActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            using (new Platform(Activity))
            {
                Title.SetText(Resource.String.device_upgrade_progress_title);
                Text.SetText(Resource.String.device_loose_info);
            }

            ShowPlaceholderImage(Resource.Drawable.sync_banner_blue);

            ShowProgress();
        }
    }
}
