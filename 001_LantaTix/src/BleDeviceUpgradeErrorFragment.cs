/*
 * Shows the upgrade error. The error code is read from the fragment arguments, where the activity
 * stores the last status byte from its check replies, and defaults to 0.
 */
using System;
using Android.Widget;
using LantaTix.Configurations;

namespace LantaTix
{
    public class BleDeviceUpgradeErrorFragment : CommonStepPictureFragment<BleDeviceUpgradeActivity>
    {
        protected override void SetupView(Android.Views.View view)
        {
            base.SetupView(view);

            var errorCode = Arguments.GetInt(Parameters.ErrorCode, 0);

            using (new Platform(Activity))
            {
                Title.SetText(Resource.String.device_upgrade_configure_error_title);
                var text = Resources.GetString(Resource.String.device_upgrade_configure_error_message);
                // Code 6 appends a second message to the first on a new line.
                if (errorCode == 6)
                {
                    text += "\n" + Resources.GetString(Resource.String.device_upgrade_configure_erasing_error_message);
                }
                Text.Text = text;
            }
                
            SetImageResource(Resource.Drawable.device_upgrade_error);
        }
    }
}
