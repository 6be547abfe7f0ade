/*
 * Shows the button-release picture and finish texts; the activity switches to it once the unlock
 * command of a forced upgrade has been written.
 */
using System;
using Android.Widget;

namespace LantaTix
{
    public class BleDeviceUpgradeButtonReleaseFragment : CommonStepPictureFragment<BleDeviceUpgradeActivity>
    {
        protected override void SetupView(Android.Views.View view)
        {
            base.SetupView(view);

            Title.SetText(Resource.String.device_upgrade_finish_title);
            Text.SetText(Resource.String.device_upgrade_finish_message);

            SetImageResource(Resource.Drawable.device_upgrade_button_release);
        }
    }
}
