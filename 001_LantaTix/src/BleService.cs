using System;
using System.Linq;

using Android.App;
using Android.Util;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Android.Widget;

using LantaTix.Common;

namespace LantaTix
{
    /// <summary>
    /// Represents an operational Bluetooth LE service connected to Android.
    /// </summary>
    [Service]
    public class BleService : Service
    {
        /// <summary>
        /// Broadcast intent actions; MakeIntentFilter registers all five, so a new action must be
        /// added there too or receivers never see it.
        /// </summary>
        public const string ActionGattConnected = "com.zentavik.Toolbox.Gatt.Connected";

        public const string ActionGattDisconnected = "com.zentavik.Toolbox.Gatt.Disconnected";

        public const string ActionGattServicesDiscovered = "com.zentavik.Toolbox.Gatt.ServicesDiscovered";

        public const string ActionDataWritten = "com.zentavik.Toolbox.Gatt.DataWritten";

        /// <summary>
        /// Carries both read results and change notifications; receivers cannot tell them apart by
        /// action.
        /// </summary>
        public const string ActionDataAvaiable = "com.zentavik.Toolbox.Gatt.DataAvailable";

        public BluetoothGatt Gatt { get; private set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// True only once a discovery has filled the service list; an empty list counts as not
        /// discovered.
        /// </summary>
        public bool HasDiscoveredServices =>
            Gatt != null && Gatt.Services != null && Gatt.Services.Count() > 0;

        /// <summary>
        /// Descriptor that turns characteristic notifications on or off when written;
        /// SetCharacteristicNotification fails on a characteristic without it.
        /// </summary>
        private static readonly Java.Util.UUID characteristicUpdateNotificationDescriptor =
            Java.Util.UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        private static readonly byte[] gattEnableNotificationValue =
            BluetoothGattDescriptor.EnableNotificationValue.ToArray();
        private static readonly byte[] gattDisableNotificationValue =
            BluetoothGattDescriptor.DisableNotificationValue.ToArray();

        /// <summary>
        /// Bluetooth manager and adapter.
        /// </summary>
        private BluetoothManager btManager;
        private BluetoothAdapter btAdapter;
        private BluetoothDevice btDevice;

        /// <summary>
        /// GATT events handler.
        /// </summary>
        private GattCallback gattCallback;

        /// <summary>
        /// GATT event helper class.
        /// </summary>
        private class GattCallback : BluetoothGattCallback
        {
            /// <summary>
            /// Reference to enclosing BleService instance.
            /// </summary>
            private readonly BleService service;

            /// <summary>
            /// Amount of times to retry foreground connect.
            /// </summary>
            private int foregroundConnectCount;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="service">Enclosing BleService instance.</param>
            public GattCallback(BleService service)
            {
                this.service = service;

                // Five retries are allowed before the first successful connect; after that the
                // count is zeroed, so later drops broadcast at once without retrying.
                foregroundConnectCount = 5;
            }

            /// <summary>
            /// Called when the Gatt connection status changes.
            /// </summary>
            /// <remarks>
            /// It seems the Galaxy Note 10 disconnects once before ever discovering services when using
            /// the Android device as the Connection Collector.
            /// </remarks>
            /// <param name="gatt">Gatt connection.</param>
            /// <param name="status">Status.</param>
            /// <param name="newState">New profile state.</param>
            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
            {
                // Callbacks arrive on a binder thread, not the UI thread, so everything reached
                // from here must tolerate that.
                Platform.Debug("BLE SERVICE({0:X}): status = {1} state = {2}", service, status, newState);

                if (newState == ProfileState.Connected)
                {
                    service.IsConnected = true;
                    service.BroadcastUpdate(ActionGattConnected, gatt.Device);

                    // Discovery is started only after this short pause, which blocks the callback
                    // thread for 100 ms.
                    Java.Lang.Thread.Sleep(100);

                    service.Gatt.DiscoverServices();

                    // Zeroing here means automatic reconnects apply only to the initial connect
                    // attempts.
                    foregroundConnectCount = 0;
                }
                else if (newState == ProfileState.Disconnected)
                {
                    // A drop after being connected, or any failed attempt, is handled as a lost
                    // link; a clean disconnect that never connected just releases the handle.
                    if (service.IsConnected || status != GattStatus.Success)
                    {
                        service.IsConnected = false;

                        //  try reconnecting in foreground without broadcasting
                        if (foregroundConnectCount-- > 0)
                        {
                            Platform.Debug("BLE SERVICE({0:X}): foregroundConnectCount = {1}, reconnecting", service, foregroundConnectCount);

                            service.Reconnect();

                            return;
                        }

                        // Reported with Success regardless of the real status, so receivers cannot
                        // learn why the link dropped.
                        service.BroadcastUpdate(ActionGattDisconnected, null, GattStatus.Success);
                    }
                    else
                    {
                        // Releases the native GATT client; the property is cleared so Connect
                        // builds a fresh one next time.
                        service.Gatt.Close();
                        service.Gatt = null;
                    }
                }
            }

            /// <summary>
            /// Called when remote services have been discovered.
            /// </summary>
            /// <param name="gatt">Gatt connection.</param>
            /// <param name="status">Status.</param>
            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
            {
                // Logs the service count even on failure; only a successful discovery is
                // broadcast.
                Platform.Debug("BLE SERVICE({0:X}): OnServicesDiscovered() with status = {1} services = {2}", service, status, service.Gatt.Services?.Count());

                if (status == GattStatus.Success)
                    service.BroadcastUpdate(ActionGattServicesDiscovered, null, status);
            }

            /// <summary>
            /// Called when a characteristic has been read.
            /// </summary>
            /// <param name="gatt">Gatt connection.</param>
            /// <param name="characteristic">Characteristic.</param>
            /// <param name="status">Status.</param>
            public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
            {
                Platform.Debug("BLE SERVICE({0:X}): OnCharacteristicRead() with status = {1}", service, status);

                // Forwarded regardless of status; the receiver drops the data when status is not
                // Success.
                service.BroadcastUpdate(ActionDataAvaiable, characteristic, status);
            }

            /// <summary>
            /// Called when a characteristic has been written.
            /// </summary>
            /// <param name="gatt">Gatt connection.</param>
            /// <param name="characteristic">Characteristic.</param>
            /// <param name="status">Status.</param>
            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
            {
                Platform.Debug("BLE SERVICE({0:X}): OnCharacteristicWrite() with status = {1}", service, status);

                service.BroadcastUpdate(ActionDataWritten, characteristic, status);
            }

            /// <summary>
            /// Called when a characteristic is notified.
            /// </summary>
            /// <param name="gatt">Gatt connection.</param>
            /// <param name="characteristic">Characteristic.</param>
            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
            {
                Platform.Debug("BLE SERVICE({0:X}): OnCharacteristicChanged()", service);

                // Notifications carry no status, so Success is always sent.
                service.BroadcastUpdate(ActionDataAvaiable, characteristic, GattStatus.Success);
            }

            /// <summary>
            /// Called when mtu has been changed.
            /// </summary>
            /// <param name="gatt">Gatt connection.</param>
            /// <param name="mtu">Mtu.</param>
            /// <param name="status">Status.</param>
            public override void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
            {
                Platform.Debug("BLE SERVICE({0:X}): OnMtuChanged() with mtu = {1} status = {2}", service, mtu, status);

                base.OnMtuChanged(gatt, mtu, status);
            }
        }

        /// <summary>
        /// Initialize is idempotent, so repeated binds reuse the same manager and callback.
        /// </summary>
        public override Android.OS.IBinder OnBind(Android.Content.Intent intent)
        {
            //  binding repeatedly has no effect, but gives a bit of peace of mind checking nulls
            Initialize();

            Platform.Debug("BLE SERVICE({0:X}) OnBind({1})", this, intent);

            return new BleServiceBinder(this);
        }

        /// <summary>
        /// Every unbind disconnects the device, even if other clients remain bound.
        /// </summary>
        public override bool OnUnbind(Android.Content.Intent intent)
        {
            Close();

            Platform.Debug("BLE SERVICE({0:X}) OnUnbind({1})", this, intent);

            return base.OnUnbind(intent);
        }

        /// <summary>
        /// Creates a GATT changes intent filter.
        /// </summary>
        /// <returns>Intent filter.</returns>
        public static IntentFilter MakeIntentFilter()
        {
            var intentFilter = new IntentFilter();

            intentFilter.AddAction(ActionGattConnected);
            intentFilter.AddAction(ActionGattDisconnected);
            intentFilter.AddAction(ActionGattServicesDiscovered);
            intentFilter.AddAction(ActionDataAvaiable);
            intentFilter.AddAction(ActionDataWritten);

            return intentFilter;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize()
        {
            // btManager doubles as the initialized flag; adapter and callback are set with it.
            if (btManager == null)
            {
                btManager = (BluetoothManager)GetSystemService(BluetoothService);

                btAdapter = btManager.Adapter;

                gattCallback = new GattCallback(this);
            }
        }

        /// <summary>
        /// Connect to the specified device.
        /// </summary>
        /// <param name="address">Bluetooth device MAC address string.</param>
        /// <returns>True if connected.</returns>
        public bool Connect(string address)
        {
            Platform.Debug("BLE SERVICE({0:X}) Connect({1})", this, address);

            // Fails until Initialize has run.
            if (btManager == null || btAdapter == null)
                return false;

            // Same address with an existing handle reuses it via Gatt.Connect instead of opening
            // another client.
            if (btDevice != null && btDevice.Address == address && Gatt != null)
                return Gatt.Connect();

            btDevice = btAdapter.GetRemoteDevice(address);
            if (btDevice == null)
                return false;

            // autoConnect is false, so the attempt fails fast instead of waiting in the
            // background; LE transport is forced.
            Gatt = btDevice.ConnectGatt(this, false, gattCallback, BluetoothTransports.Le);

            return true;
        }

        /// <summary>
        /// Finalizes this instance.
        /// </summary>
        public void Close()
        {
            // Cleared first so the resulting Disconnected callback takes the close-handle branch
            // and does not retry or broadcast.
            IsConnected = false;

            if (Gatt != null)
                Gatt.Disconnect();

            if (btAdapter != null)
                btAdapter.CancelDiscovery();
        }

        /// <summary>
        /// Reads the characteristic.
        /// </summary>
        /// <param name="characteristic">Characteristic.</param>
        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            // Returns false when not initialized or not connected; true means the request was
            // queued, not completed. The result arrives in OnCharacteristicRead.
            if (btManager == null || btAdapter == null || Gatt == null)
                return false;

            return Gatt.ReadCharacteristic(characteristic);
        }

        /// <summary>
        /// Writes the characteristic.
        /// </summary>
        /// <param name="characteristic">Characteristic.</param>
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            // Completion arrives in OnCharacteristicWrite as ActionDataWritten.
            if (btManager == null || btAdapter == null || Gatt == null)
                return false;

            return Gatt.WriteCharacteristic(characteristic);
        }

        /// <summary>
        /// Sets the characteristic notification.
        /// </summary>
        /// <param name="characteristic">Characteristic.</param>
        /// <param name="enable">If set to <c>true</c> enable.</param>
        public void SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            if (btManager == null || btAdapter == null || Gatt == null)
                return;

            // Local enable plus descriptor write are both needed; the device only sends
            // notifications after the descriptor write reaches it.
            var descriptor = characteristic.GetDescriptor(characteristicUpdateNotificationDescriptor);

            descriptor.SetValue(enable ? gattEnableNotificationValue : gattDisableNotificationValue);

            Gatt.SetCharacteristicNotification(characteristic, enable);
            Gatt.WriteDescriptor(descriptor);
        }

        /// <summary>
        /// Gets a supported Gatt service.
        /// </summary>
        /// <returns>The supported Gatt service if it exists, otherwise null.</returns>
        /// <param name="uuid">Uuid.</param>
        public BluetoothGattService GetSupportedGattService(Java.Util.UUID uuid)
        {
            // Gatt.Services is empty before discovery; SingleOrDefault throws if two services
            // share the uuid.
            if (Gatt == null)
                return null;

            return Gatt.Services.SingleOrDefault(x => x.Uuid.Equals(uuid));
        }

        /// <summary>
        /// Reuses btDevice, so this is only valid after Connect has set it.
        /// </summary>
        private void Reconnect()
        {
            //  close without broadcasting disconnect message
            Close();

            if (Gatt != null)
                Gatt.Close();

            // Opens a new client after closing the old handle, which is replaced here.
            Gatt = btDevice.ConnectGatt(this, false, gattCallback, BluetoothTransports.Le);
        }

        private void BroadcastUpdate(string action, BluetoothDevice device)
        {
            var intent = new Intent(action);

            intent.PutExtra(Parameters.DeviceName, device.Name);
            // Connected broadcasts always report Success.
            intent.PutExtra(Parameters.Status, (int)GattStatus.Success);

            SendBroadcast(intent);
        }

        private void BroadcastUpdate(string action, BluetoothGattCharacteristic characteristic = null, GattStatus status = GattStatus.Success)
        {
            var intent = new Intent(action);

            if (characteristic != null)
            {
                intent.PutExtra(Parameters.Uuid, characteristic.Uuid);
                // Receivers read the uuid back as a serializable extra and the value as a byte
                // array.
                intent.PutExtra(Parameters.Data, characteristic.GetValue());
            }

            intent.PutExtra(Parameters.Status, (int)status);

            SendBroadcast(intent);
        }
    }
}
