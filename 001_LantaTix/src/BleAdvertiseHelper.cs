/*
 * Broadcasts a short, non-connectable BLE advertisement that carries manufacturer data, then stops
 * it after a fixed interval. SendAdvertise builds the packet, loads the nested Callback with a
 * burst count, a duration and the packet, and starts advertising. On each successful start the
 * callback counts down, waits, stops, and restarts through StartAdvertising while bursts remain.
 * IsAdvertising is the shared flag: it is set when a send begins and cleared by StopAdvertising or
 * by an early return, and SendAwake polls it to learn when the broadcast has ended.
 */
using System;
using System.Threading.Tasks;

using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.OS;

using LantaTix.Common;

namespace LantaTix
{
    /// <summary>
    /// BLE advertising helper.
    /// </summary>
    public class BleAdvertiseHelper
    {
        /// <summary>
        /// Is advertising.
        /// </summary>
        public bool IsAdvertising { get; set; }

        /// <summary>
        /// BLE advertising callback helper.
        /// </summary>
        class Callback : AdvertiseCallback
        {
            /// <summary>
            /// Number of bursts still to run; it drops on each successful start, and a restart
            /// happens only while it stays above zero.
            /// </summary>
            public int Counter;
            /// <summary>
            /// Milliseconds each burst stays on air before StopAdvertising is called.
            /// </summary>
            public int Delay;
            /// <summary>
            /// Packet that StartAdvertising reuses when it starts a further burst.
            /// </summary>
            public AdvertiseData Data;
            private BleAdvertiseHelper parent;

            public Callback(BleAdvertiseHelper parent)
            {
                this.parent = parent;
            }

            /// <summary>
            /// With SendAdvertise's values, Counter goes from 1 to 0, the advert stays up for 800
            /// ms and is then stopped, and no restart follows, so each send gives exactly one
            /// burst.
            /// </summary>
            public override async void OnStartSuccess(AdvertiseSettings settingsInEffect)
            {
                base.OnStartSuccess(settingsInEffect);

                Counter--;

                await Task.Delay(Delay);

                parent.StopAdvertising();

                if (Counter > 0)
                {
                    await Task.Delay(10);

                    parent.StartAdvertising();
                }
            }

            /// <summary>
            /// Clearing IsAdvertising here lets SendAwake's wait loop end when a start fails.
            /// </summary>
            public override void OnStartFailure(AdvertiseFailure errorCode)
            {
                base.OnStartFailure(errorCode);

                parent.StopAdvertising();
            }
        }

        /// <summary>
        /// BLE advertising settings.
        /// </summary>
        private readonly AdvertiseSettings bleAdvertiseSettings;

        /// <summary>
        /// BLE advertising helper.
        /// </summary>
        private readonly Callback callback;

        /// <summary>
        /// Constructor.
        /// </summary>
        public BleAdvertiseHelper()
        {
            // A timeout of 0 sets no platform time limit, so the callback's own delay decides how
            // long the advert runs.
            bleAdvertiseSettings = new AdvertiseSettings.Builder()
                .SetAdvertiseMode(AdvertiseMode.LowLatency)
                .SetTxPowerLevel(AdvertiseTx.PowerHigh)
                .SetConnectable(false)
                .SetTimeout(0)
                .Build();

            callback = new Callback(this);
        }


        /// <summary>
        /// Send a BLE advertising payload.
        /// </summary>
        /// <param name="payload">Payload of bytes.</param>
        public void SendAdvertise(byte[] payload)
        {
            IsAdvertising = true;

            var value = new AdvertiseData.Builder()
                .SetIncludeDeviceName(false)
                .SetIncludeTxPowerLevel(false)
                .AddManufacturerData(LanviVex.FinderBluetoothManufacturerId, payload)
                .Build();

            // With no adapter or LE advertiser, the flag is reset at once so that waiting callers
            // do not hang.
            var advertiser = BluetoothAdapter.DefaultAdapter?.BluetoothLeAdvertiser;
            var cb = callback;

            if (advertiser == null || cb == null)
            {
                IsAdvertising = false;

                return;
            }

            IsAdvertising = true;

            cb.Counter = 1;
            cb.Delay = 800;
            cb.Data = value;

            try
            {
                // If the start call throws, it is treated like a failure: the flag is cleared and
                // nothing is retried.
                advertiser.StartAdvertising(bleAdvertiseSettings, value, callback);
            }
            catch
            {
                IsAdvertising = false;

                return;
            }
        }

        /// <summary>
        /// Send an awake message to a specific device.
        /// </summary>
        /// <param name="device">Awake device.</param>
        /// <param name="delay">Awake delay.</param>
        public async Task SendAwake(Device device, byte delay)
        {
            var address = device?.AddressBytes;

            // Nine bytes: address bytes 2 to 5 (each 0xff when there is no device or address),
            // then the delay byte, then four zero bytes. For example, a null device with delay 5
            // gives ff ff ff ff 05 00 00 00 00.
            var buffer = new byte[9] {
                address?[2] ?? 0xff, address?[3] ?? 0xff, address?[4] ?? 0xff, address?[5] ?? 0xff,
                delay, 0x00, 0x00, 0x00, 0x00
            };

            Platform.Debug("BLE HELPERS: SendAwakeAdv({0})", BitUtils.EncodeHexString(buffer, " "));

            SendAdvertise(buffer);

            // Polls every 100 ms until the advert is stopped, so the task finishes about 800 ms
            // after a successful start, or on the first check if the send gave up early.
            do
            {
                await Task.Delay(100);
            } while (IsAdvertising);
        }

        /// <summary>
        /// Stops the advertising.
        /// </summary>
        private void StopAdvertising()
        {
            var cb = callback;
            var advertiser = BluetoothAdapter.DefaultAdapter?.BluetoothLeAdvertiser;
            if (advertiser != null && cb != null)
            {
                // Stopping needs the same callback instance that started the advert.
                advertiser.StopAdvertising(cb);
            }

            IsAdvertising = false;
        }

        /// <summary>
        /// Starts the advertising.
        /// </summary>
        private void StartAdvertising()
        {
            var cb = callback;

            var advertiser = BluetoothAdapter.DefaultAdapter?.BluetoothLeAdvertiser;
            if (advertiser != null && cb != null)
            {
                advertiser.StartAdvertising(bleAdvertiseSettings, cb.Data, cb);
            }
        }
    }
}
