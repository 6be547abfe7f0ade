/*
 * Shows the finished upgrade, adding a third text for tag 13S2 at firmware 16 or newer. The device
 * and version don't come from arguments: the activity passes them through Update before the view
 * is set up.
 */
using System;
using Android.Widget;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
    public class BleDeviceUpgradeDoneFragment : CommonStepPictureFragment<BleDeviceUpgradeActivity>
    {
        private Device device;
        private int firmwareVersion;

        protected override void SetupView(Android.Views.View view)
        {
            base.SetupView(view);

            using (var platform = new Platform(Activity))
            {
                Title.SetText(Resource.String.device_upgrade_done_title);
                Text.SetText(Resource.String.device_upgrade_done_message);
            }

            SetImageResource(Resource.Drawable.device_upgrade_done);

            if (device != null && device.Tag == "13S2" && firmwareVersion >= 16)
            {
                Text2.SetText(Resource.String.device_loose_info_13s2);
            }
        }

        /// <summary>
        /// Must be called before SetupView runs, as the activity does right after construction;
        /// without it the extra note never shows.
        /// </summary>
        public void Update(Device device, int firmwareVersion)
        {
            this.device = device;
            this.firmwareVersion = firmwareVersion;
        }
    }
}
