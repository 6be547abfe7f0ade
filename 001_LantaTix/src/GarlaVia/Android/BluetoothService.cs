/*
 * Runs a bound Android service that scans for BLE advertisements and sends short manufacturer-data
 * advertisements. A client binds through BluetoothServiceConnection and receives a
 * BluetoothServiceBinder. It calls Initialize, which may first request location permission and
 * finish later in OnRequestPermissionsResult, and then calls EnableLeScan with a set of mode
 * flags. Each result reaches OnScanResult through LollipopScanCallback. It is classified by
 * service UUID or manufacturer data and filtered by the mode flags, then posted to the main looper
 * and raised as ScanResultReceived carrying a ScanDevice. Adapter on/off broadcasts restart or
 * stop the scan, and unbinding tears the whole state down.
 */
using System;
using System.Linq;
using Android;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using LantaTix.Common;
using LantaTix.Configurations;
using GarlaVia.Mobile;
using DeviceConfig = LantaTix.Configurations.BleDeviceSupport;
using System.Threading.Tasks;
using System.Threading;

namespace GarlaVia.Android
{
    [global::Android.App.Service]
    public class BluetoothService : Service
    {
        /// <summary>
        /// Restarts scanning when the adapter reports On and stops it for every other state, so an
        /// enabled scan resumes after Bluetooth is toggled off and on; only EnableLeScan registers
        /// it.
        /// </summary>
        private class BluetoothStateChangeReceiver : BroadcastReceiver
        {
            private readonly BluetoothService service;

            public BluetoothStateChangeReceiver(BluetoothService service)
            {
                this.service = service;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                if (intent.Action == BluetoothAdapter.ActionStateChanged)
                {
                    // int.MinValue is the fallback when the extra is absent; it equals no State
                    // value, so a missing extra leads to Scan(false).
                    var state = intent.GetIntExtra(BluetoothAdapter.ExtraState, int.MinValue);
                    if ((int)global::Android.Bluetooth.State.On == state)
                        service.Scan(true);
                    else
                        service.Scan(false);

                    Log.Debug(Tag, "BLE STATE CHANGE({0:X}): OnReceive({1}): state = {2}",
                        this, intent, (global::Android.Bluetooth.State)state);
                }
            }
        }

        /// <summary>
        /// Forwards each platform scan result to the service's classifier; these calls do not
        /// arrive on the main thread, which is why results are later posted to the main looper.
        /// </summary>
        private class LollipopScanCallback : ScanCallback
        {
            private readonly BluetoothService service;

            public LollipopScanCallback(BluetoothService service)
            {
                this.service = service;
            }

            public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
            {
                service.OnScanResult(callbackType, result);
            }
        }

        /// <summary>
        /// Ties one advertising session to a TaskCompletionSource: a successful start arms a
        /// one-shot timer, and the timer then stops advertising and completes the task with true; a
        /// failed start cancels the task instead.
        /// </summary>
        private class SendAdvCallback : AdvertiseCallback
        {
            private readonly TaskCompletionSource<bool> tcs;
            private readonly BluetoothService parent;
            private readonly int ms;

            private readonly Timer timer;

            public SendAdvCallback(BluetoothService parent, int ms, TaskCompletionSource<bool> tcs)
            {
                this.tcs = tcs;
                this.parent = parent;
                this.ms = ms;

                // Created with no due time, so the timer stays idle until OnStartSuccess arms it.
                timer = new Timer(OnStop);
            }

            public override void OnStartSuccess(AdvertiseSettings settingsInEffect)
            {
                base.OnStartSuccess(settingsInEffect);

                // A period of -1 makes the timer fire once; for example, ms = 500 stops
                // advertising half a second after the platform confirms the start.
                timer.Change(TimeSpan.FromMilliseconds(ms), TimeSpan.FromMilliseconds(-1));
            }

            public override void OnStartFailure(AdvertiseFailure errorCode)
            {
                base.OnStartFailure(errorCode);

                timer.Dispose();

                tcs.SetCanceled();
            }

            private void OnStop(object state)
            {
                // StopAdvertising identifies the session by its callback, so this must be the same
                // instance that was passed to StartAdvertising.
                parent.StopAdvertise(this);

                timer.Dispose();

                // The result is set on a timer thread, so continuations of the SendAdvertise task
                // may run there rather than on the caller's thread.
                tcs.SetResult(true);
            }
        }

        public const string ActionGattConnected = "com.zentavik.Toolbox.Gatt.Connected";
        public const string ActionGattDisconnected = "com.zentavik.Toolbox.Gatt.Disconnected";
        public const string ActionGattServicesDiscovered = "com.zentavik.Toolbox.Gatt.ServicesDiscovered";
        public const string ActionDataWritten = "com.zentavik.Toolbox.Gatt.DataWritten";
        public const string ActionDataAvaiable = "com.zentavik.Toolbox.Gatt.DataAvailable";
        private const string Tag = "TOOLBOX";

        private BluetoothManager btManager;
        private BluetoothAdapter btAdapter;
        private BluetoothStateChangeReceiver btReceiver;
        private LollipopScanCallback leScanCallback;
        /// <summary>
        /// Flag set chosen by EnableLeScan; the three Include properties below test single bits of
        /// it to decide which results are delivered.
        /// </summary>
        private BluetoothServiceLeScanMode leScanMode;

        public bool IsInitialized { get; private set; }

        public bool IsScanning { get; private set; }

        public bool IncludeRepeater => (leScanMode & BluetoothServiceLeScanMode.IncludeRepeaters) != 0;

        public bool IncludeCommands => (leScanMode & BluetoothServiceLeScanMode.IncludeCommands) != 0;

        public bool IncludeNoise => (leScanMode & BluetoothServiceLeScanMode.IncludeNoise) != 0;

        #region Service implementations

        public override void OnCreate()
        {
            base.OnCreate();

            Log.Debug(Tag, "BLE SERVICE({0:X}) OnCreate()", this);
        }

        public override IBinder OnBind(Intent intent)
        {
            Log.Debug(Tag, "BLE SERVICE({0:X}) OnBind({1})", this, intent);

            // A new binder wraps this same service instance on every bind.
            return new BluetoothServiceBinder(this);
        }

        public override bool OnUnbind(Intent intent)
        {
            // Stops scanning and drops the adapter and callbacks, so after unbinding the client
            // must call Initialize again before scanning.
            Destroy();

            Log.Debug(Tag, "BLE SERVICE({0:X}) OnUnbind({1})", this, intent);

            return base.OnUnbind(intent);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            Log.Debug(Tag, "BLE SERVICE({0:X}) OnDestroy()", this);
        }

        /// <summary>
        /// Returns false while the fine-location permission is being requested with request code 0;
        /// the activity must forward its permission result to OnRequestPermissionsResult to
        /// complete initialization.
        /// </summary>
        public bool Initialize(Activity startActivity)
        {
            if (IsInitialized)
                return true;

            if (ContextCompat.CheckSelfPermission(startActivity, Manifest.Permission.AccessFineLocation) != Permission.Granted)
            {
                ActivityCompat.RequestPermissions(startActivity, new[] { Manifest.Permission.AccessFineLocation }, 0);
                return false;
            }

            return Initialize();
        }

        /// <summary>
        /// The request code is ignored; any result that grants fine location, at the same index in
        /// grantResults, runs Initialize and returns its result.
        /// </summary>
        public bool OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (permissions == null)
                return false;

            for (var i = 0; i < permissions.Length; i++)
            {
                if (permissions[i] == Manifest.Permission.AccessFineLocation && grantResults[i] == Permission.Granted)
                    return Initialize();
            }

            return false;
        }

        /// <summary>
        /// Creates the manager, adapter, receiver and scan callback once. An exception, such as a
        /// failed cast of the system service, returns false and leaves IsInitialized false. A null
        /// adapter is not treated as a failure here; Scan later returns false for it.
        /// </summary>
        private bool Initialize()
        {
            if (IsInitialized)
                return true;

            try
            {
                if (btManager == null)
                {
                    // Get Bluetooth manager from system services.
                    btManager = (BluetoothManager)GetSystemService("bluetooth");

                    // Get BluetoothAdapter from BluetoothManager.
                    btAdapter = btManager.Adapter;

                    // Both callback objects keep this service so that broadcasts and scan results
                    // route back to it.
                    btReceiver = new BluetoothStateChangeReceiver(this);
                    leScanCallback = new LollipopScanCallback(this);
                }
            }
            catch
            {
                return false;
            }

            IsInitialized = true;

            return true;
        }

        private void Destroy()
        {
            // Runs first, while leScanCallback and the adapter are still set, because Scan(false)
            // passes that callback to StopScan.
            DisableLeScan();

            btReceiver = null;
            leScanCallback = null;

            // Cancels classic discovery; the LE scan was already stopped above.
            btAdapter?.CancelDiscovery();
            btAdapter = null;

            btManager = null;

            IsInitialized = false;
        }
        #endregion

        #region API
        public event EventHandler<ScanResultEventArgs> ScanResultReceived;

        /// <summary>
        /// Returns false without storing the mode when not initialized. The state receiver is
        /// registered before scanning starts so that later adapter changes are followed.
        /// </summary>
        public bool EnableLeScan(BluetoothServiceLeScanMode mode)
        {
            if (!IsInitialized)
                return false;

            leScanMode = mode;

            Log.Debug(Tag, "BLE SERVICE({0:X}) EnableLeScan({1})", this, mode);

            RegisterReceiver(btReceiver, new IntentFilter(BluetoothAdapter.ActionStateChanged));

            return Scan(true);
        }

        public bool DisableLeScan()
        {
            Log.Debug(Tag, "BLE SERVICE({0:X}) DisableScan()", this);

            try
            {
                // Unregistering can throw, for example when the receiver was never registered; the
                // exception is logged and swallowed so the scan is still stopped.
                if (btReceiver != null)
                    UnregisterReceiver(btReceiver);
            }
            catch (Exception e)
            {
                Log.Debug(Tag, e.ToString());
            }

            return Scan(false);
        }

        /// <summary>
        /// Returns a task that completes with true after about ms of advertising. It is canceled
        /// when there is no advertiser or the platform rejects the start, and it faults when
        /// StartAdvertising throws. The payload is sent as manufacturer-specific data under
        /// manufacturerId, or the default manufacturer id when none is given.
        /// </summary>
        public Task<bool> SendAdvertise(byte[] payload, int ms, int? manufacturerId = null)
        {
            var advertiser = btAdapter?.BluetoothLeAdvertiser;

            var tcs = new TaskCompletionSource<bool>();

            if (advertiser != null)
            {
                var data = new AdvertiseData.Builder()
                    .SetIncludeDeviceName(false)
                    .SetIncludeTxPowerLevel(false)
                    .AddManufacturerData(manufacturerId ?? DeviceConfig.FinderBluetoothManufacturerId, payload)
                    .Build();

                Log.Warn(Tag, "BLE SERVICE({0:X}) SendAdvertise({1}, {2} ms)",
                    this, BitUtils.EncodeHexString(payload, " "), ms);

                try
                {
                    // A timeout of 0 disables the platform's own limit, so the SendAdvCallback
                    // timer alone decides how long advertising lasts.
                    var settings = new AdvertiseSettings.Builder()
                        .SetAdvertiseMode(AdvertiseMode.LowLatency)
                        .SetTxPowerLevel(AdvertiseTx.PowerHigh)
                        .SetConnectable(false)
                        .SetTimeout(0)
                        .Build();

                    advertiser.StartAdvertising(settings, data, new SendAdvCallback(this, ms, tcs));
                }
                catch (Exception e)
                {
                    Log.Warn(Tag, "BLE SERVICE({0:X}) SendAdvertise(): {1}", this, e);
                    tcs.SetException(e);
                }
            }
            else
                tcs.SetCanceled();

            return tcs.Task;
        }

        private void StopAdvertise(SendAdvCallback callback)
        {
            try
            {
                // Runs on the timer thread with no caller to receive errors, so failures are only
                // logged.
                var advertiser = btAdapter?.BluetoothLeAdvertiser;
                advertiser?.StopAdvertising(callback);
            }
            catch (Exception e)
            {
                Log.Warn(Tag, "BLE SERVICE({0:X}) StopAdvertise(): {1}", this, e);
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Returns false when there is no adapter or LE scanner, which happens for example while
        /// Bluetooth is off. Otherwise it starts or stops the scan only on a change of state,
        /// records the requested state and returns true. A null filter list reports every
        /// advertisement.
        /// </summary>
        private bool Scan(bool enable)
        {
            // && binds tighter than ||, so this is read as (not initialized and no adapter) or no
            // scanner; the scanner test alone already covers a null adapter.
            if (!IsInitialized && btAdapter == null || btAdapter?.BluetoothLeScanner == null)
                return false;

            if (enable && !IsScanning)
            {
                var settings = new ScanSettings.Builder()
                    .SetScanMode(global::Android.Bluetooth.LE.ScanMode.LowLatency)
                    .Build();

                btAdapter.BluetoothLeScanner.StartScan(null, settings, leScanCallback);
            }

            if (!enable && IsScanning)
            {
                btAdapter.BluetoothLeScanner.StopScan(leScanCallback);
                // Flushed batch results still reach OnScanResult, but IsScanning becomes false
                // just below, so the posted delivery drops them.
                btAdapter.BluetoothLeScanner.FlushPendingScanResults(leScanCallback);
            }

            IsScanning = enable;

            return true;
        }
        #endregion

        #region BLE callbacks
        /// <summary>
        /// Classifies one advertisement. A record without service UUIDs is first tried as
        /// default-id manufacturer data of at least 8 bytes, then as alternative-id data of at
        /// least 9 bytes. For the alternative id, device name "R", or an address prefix together
        /// with a recognised tag, marks a repeater, and an unrecognised payload becomes tag
        /// "ENOCEAN" flagged as a command. A record with service UUIDs is tagged from its first
        /// UUID alone.
        /// </summary>
        private void OnScanResult(ScanCallbackType callbackType, global::Android.Bluetooth.LE.ScanResult result)
        {
            // Filter device by service UUID.
            string tag = null;
            byte[] data = null;

            var isCommand = false;
            var isNoise = false;
            var isRepeater = false;

            if (result.ScanRecord.ServiceUuids == null || result.ScanRecord.ServiceUuids.Count == 0)
            {
                // If this data is shorter than 8 bytes, it is replaced by the alternative-id
                // lookup below, so data is null when neither id yields enough bytes.
                data = result.ScanRecord.GetManufacturerSpecificData(DeviceConfig.FinderBluetoothManufacturerId);
                if (data != null && data.Length >= 8)
                {
                    tag = DeviceConfig.GetDeviceTag(DeviceConfig.FinderBluetoothManufacturerId, data, out isRepeater);
                }
                else
                {
                    data = result.ScanRecord.GetManufacturerSpecificData(DeviceConfig.EnoceanBluetoothManufacturerId);
                    if (data != null && data.Length >= 9)
                    {
                        tag = DeviceConfig.GetDeviceTag(DeviceConfig.EnoceanBluetoothManufacturerId, data, out var isNonStandard);
                        isRepeater = isRepeater || result.Device.Name == "R";
                        // The address prefix marks a repeater only when a tag was recognised.
                        isRepeater = isRepeater || (tag != null && result.Device.Address.StartsWith("05:61:03", StringComparison.OrdinalIgnoreCase));
                        if (tag == null)
                        {
                            tag = "ENOCEAN";
                            isCommand = true;
                        }
                    }
                }
            }
            else
                tag = DeviceConfig.GetDeviceTag(new Guid(result.ScanRecord.ServiceUuids[0].Uuid.ToString()));

            // In command mode, any still-untagged record with default-id manufacturer data of any
            // length is delivered as a command carrying that data.
            if (tag == null && IncludeCommands)
            {
                data = result.ScanRecord.GetManufacturerSpecificData(DeviceConfig.FinderBluetoothManufacturerId);
                if (data != null)
                    isCommand = true;
            }

            // Noise keeps the full raw record; untagged entries are marked as noise so they pass
            // the delivery filter.
            if (!isCommand && IncludeNoise && data == null)
            {
                // Only records that kept no manufacturer data reach this point. A tagged UUID
                // device also gets the raw record as Data, but only an untagged one is flagged as
                // noise.
                data = result.ScanRecord.GetBytes();
                isNoise = tag == null;
            }

            // If no specific BLE tag found(?) then ignore it.
            // Or if it is repeater then deliver it only if we are asked for it.
            // Or if it is NoRF ENOCEAN command then deliver it only if we are asked for it.
            // Or if it is NoRF device then deliver it only if we are asked for it.
            if (tag != null || isRepeater && IncludeRepeater || isCommand && IncludeCommands || isNoise && IncludeNoise)
            {
                // The outer test can pass through tag alone, so these checks still drop a tagged
                // repeater or command whose mode flag is off; for example, a tagged repeater is
                // dropped while IncludeRepeaters is unset.
                if (!isRepeater || (isRepeater && IncludeRepeater))
                {
                    if (!isCommand || (isCommand && IncludeCommands))
                    {
                        if (!isRepeater || (isRepeater && IncludeRepeater))
                        {
                            // The lambda captures the values classified above, so the main-thread
                            // delivery sees exactly this result's classification.
                            new Handler(MainLooper).Post(() =>
                            {
                                // We need to get back to UI thread...
                                OnScanResult(result, tag, isRepeater, isCommand, isNoise, data);
                            });
                        }
                    }
                }
            }
        }

        private void OnScanResult(ScanResult result, string tag, bool isRepeater, bool isCommand, bool isNoise, byte[] data)
        {
            // The post may run after scanning was stopped, so late results are discarded here.
            if (!IsScanning)
                return;

            var device = new Mobile.ScanDevice
            {
                Tag = tag,
                Address = DeviceConfig.GetDeviceAddress(tag, data) ?? result.Device.Address,
                HwAddress = result.Device.Address,
                Data = data,
                Name = DeviceConfig.GetDeviceDefaultName(tag),
                FirmwareVersion = DeviceConfig.GetDeviceFirmwareVersion(tag, data),
                IsRepeater = isRepeater,
                IsCommand = isCommand,
                IsNoise = isNoise
            };

            // An advertised name overrides the tag's default name, with control characters
            // stripped.
            if (!string.IsNullOrEmpty(result.ScanRecord.DeviceName))
                device.Name = new string(result.ScanRecord.DeviceName.Where(x => !char.IsControl(x)).ToArray());

            // The platform ScanResult is passed untyped as Result, next to the built ScanDevice.
            ScanResultReceived?.Invoke(this, new ScanResultEventArgs(result, device));
        }
        #endregion
    }


    #region Binder
    /// <summary>
    /// Exposes part of the service to bound clients. SendAdvertise here always uses the default
    /// manufacturer id, and event subscriptions are stored on the service itself, so they outlive
    /// this binder object.
    /// </summary>
    public class BluetoothServiceBinder : Binder, IBluetoothService
    {
        readonly BluetoothService service;

        public BluetoothServiceBinder(BluetoothService service)
        {
            this.service = service ?? throw new ArgumentNullException("service");
        }

        public event EventHandler<ScanResultEventArgs> ScanResultReceived
        {
            add { service.ScanResultReceived += value; }
            remove { service.ScanResultReceived -= value; }
        }

        public bool Initialize(Activity startActivity)
        {
            return service.Initialize(startActivity);
        }

        public bool OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            return service.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public bool EnableLeScan(BluetoothServiceLeScanMode mode)
        {
            return service.EnableLeScan(mode);
        }

        public bool DisableLeScan()
        {
            return service.DisableLeScan();
        }

        public Task<bool> SendAdvertise(byte[] payload, int ms)
        {
            return service.SendAdvertise(payload, ms);
        }
    }
    #endregion

    #region Service connection and anonymous receivers implementation

    /// <summary>
    /// Holds the binder from OnServiceConnected until OnServiceDisconnected and tells the consumer
    /// about each transition; Service is null while not connected.
    /// </summary>
    public class BluetoothServiceConnection : Java.Lang.Object, IServiceConnection
    {
        public interface IServiceConsumer
        {
            void OnServiceConnected();
            void OnServiceDisconnected();
        }

        private const string Tag = "TOOLBOX";

        private readonly IServiceConsumer activity;
        private BluetoothServiceBinder bluetoothServiceBinder;

        public BluetoothServiceConnection(IServiceConsumer activity)
        {
            this.activity = activity ?? throw new ArgumentNullException("activity");

            Log.Debug(Tag, "BLE CONNECTION({0:X}): created new connection with activity {1}", this, activity);
        }

        public bool IsConnected => bluetoothServiceBinder != null;

        public BluetoothServiceBinder Service => bluetoothServiceBinder;

        public void OnServiceConnected(ComponentName name, IBinder binder)
        {
            Log.Debug(Tag, "BLE CONNECTION({0:X}): OnServiceConnected({1},{2})", this, name, binder);

            // Only a binder of this exact type is accepted; any other binder is logged, and the
            // consumer is not notified.
            if (binder is BluetoothServiceBinder serviceBinder)
            {
                bluetoothServiceBinder = serviceBinder;

                activity.OnServiceConnected();
            }
            else
                Log.Debug(Tag, "BLE CONNECTION({0:X}): wrong binder or service already connected", this);
        }

        /// <summary>
        /// The platform calls this when the connection is lost; clearing the binder makes
        /// IsConnected false before the consumer is told.
        /// </summary>
        public void OnServiceDisconnected(ComponentName name)
        {
            Log.Debug(Tag, "BLE CONNECTION({0:X}): OnServiceDisconnected({1})", this, name);

            bluetoothServiceBinder = null;
            activity.OnServiceDisconnected();
        }
    }
    #endregion
}
