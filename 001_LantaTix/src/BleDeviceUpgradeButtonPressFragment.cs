/*
 * Shows the button-press instruction while the activity waits for an advert with magnet status.
 * The forced or the normal title and message are chosen by the activity's IsForcedUpgrade flag.
 */
using System;
using Android.Widget;
using AndroidX.Fragment.App;

namespace LantaTix
{
    public class BleDeviceUpgradeButtonPressFragment : CommonStepPictureFragment<BleDeviceUpgradeActivity>
    {
        protected override void SetupView(Android.Views.View view)
        {
            base.SetupView(view);

            if (Manager.IsForcedUpgrade)
            {
                Title.SetText(Resource.String.device_upgrade_force_press_title);
                Text.SetText(Resource.String.device_upgrade_force_press_message);
            }
            else
            {
                Title.SetText(Resource.String.device_upgrade_need_press_title);
                Text.SetText(Resource.String.device_upgrade_need_press_message);
            }

            SetImageResource(Resource.Drawable.device_upgrade_button_press);
        }
    }
}
