/*
 * Keeps nearby devices awake by sending a BLE awake advertisement again and again while the
 * activity can update its UI. AwakeDevices stores the target device and the interval. It starts
 * the loop only when no handler is running. ExecuteAwakeDevices reposts itself on a Handler every
 * interval and skips a send while an advertisement is still in progress. When a run finds it
 * cannot continue, it clears the handler field, so OnResume or a later AwakeDevices call can start
 * the loop again.
 */
using Android.OS;
using LantaTix.Common;
using System;


namespace LantaTix
{
    public abstract class BaseBleActivity : BaseActivity
    {
        protected BleAdvertiseHelper AdvertiseHelper { get; } = new BleAdvertiseHelper();
        /// <summary>
        /// When this is set and a specific device is given, the send uses
        /// DeviceUpdate.AdvertiseNonConnectable instead of KeepAwake.
        /// </summary>
        protected bool AdvertiseNonConnectable = false;
        private int awakeDevicesInterval = 0;
        private Handler awakeDevicesHandler = null;
        private Device awakeDevice = null;

        protected override void OnResume()
        {
            base.OnResume();

            if (awakeDevicesInterval > 0) ExecuteAwakeDevices();
        }

        protected void AwakeDevices(Device device = null, int interval = 10000)
        {
            awakeDevicesInterval = interval;
            awakeDevice = device;

            if (awakeDevicesHandler == null)
            {
                ExecuteAwakeDevices();
            }
        }

        private async void ExecuteAwakeDevices()
        {
            Handler handler = null;

            if (CanUpdateUI && awakeDevicesInterval > 0 && AdvertiseHelper != null)
            {
                handler = awakeDevicesHandler ?? (awakeDevicesHandler = new Handler());
                // Removing pending callbacks before reposting keeps only one queued run, so a call
                // from OnResume while a run is queued does not double the rate.
                handler.RemoveCallbacksAndMessages(null);
                handler.PostDelayed(new Action(ExecuteAwakeDevices), awakeDevicesInterval);

                if (!AdvertiseHelper.IsAdvertising)
                {
                    await AdvertiseHelper.SendAwake(awakeDevice, ((AdvertiseNonConnectable && awakeDevice != null) ? DeviceUpdate.AdvertiseNonConnectable : DeviceUpdate.KeepAwake));
                }
            }
            else awakeDevicesHandler = handler;
        }
    }
}
