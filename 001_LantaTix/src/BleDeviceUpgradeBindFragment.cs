/*
 * Shows the sync banner for the bind step, using the configure-sync string as both title and
 * message; the activity sets the progress and back button for this step.
 */
using System;
using Android.Widget;

namespace LantaTix
{
    public class BleDeviceUpgradeBindFragment : CommonStepPictureFragment<BleDeviceUpgradeActivity>
    {
        protected override void SetupView(Android.Views.View view)
        {
            base.SetupView(view);

            using (var platform = new Platform(Activity))
            {
                Title.SetText(Resource.String.device_configure_sync);
                Text.SetText(Resource.String.device_configure_sync);
            }

            SetImageResource(Resource.Drawable.sync_banner_blue);
        }
    }
}
