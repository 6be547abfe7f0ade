/*
 * Runs a step-by-step flow that finds a nearby BLE device, lets the user pick and name it, then
 * binds it to the current plant by storing keys in the database and sending encrypted commands
 * over BLE. The integer uiStep drives everything: UpdateStep swaps the fragment for a step, while
 * scan results, Next and Back read uiStep to decide where to go next. Scan results fill the device
 * list, check firmware (a version below 5 launches a forced upgrade) and wait for a physical
 * button press before ExecuteBind starts. ExecuteBind saves the device and keys, publishes its
 * BleTransactionManager through Btm so the clone helpers can append commands, runs it, and then
 * either saves the final state (ExecuteDone) or removes the record (ShowError). When
 * DeviceCloneFrom is set, keys, channel settings, scenarios and button pairings are copied from
 * that device both onto the hardware and into the database.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Fragment.App;
using LantaTix.Common;
using LantaTix.Configurations;
using Java.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Android.Views.View;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class BleDeviceInitActivity : BleDeviceStepperBase, DeviceListAdapter.IDeviceManager
    {
        /// <summary>
        /// Request code passed to StartActivityForResult for the upgrade screen and matched again
        /// in OnActivityResult.
        /// </summary>
        private const int RequestForcedUpgrade = 1000;

        /// <summary>
        /// Step numbers 1–10 are in flow order, because HandleNext's default branch advances by
        /// adding one; error (20) and the two 1YP2 steps (31, 32) lie outside that run and are
        /// always reached explicitly.
        /// </summary>
        private const int UiStepStart = 1;
        private const int UiStepSearch = 2;
        private const int UiStepList = 3;
        private const int UiStepName = 4;
        private const int UiStepButtonCheck = 5;
        private const int UiStepButtonPress = 6;
        private const int UiStepBind = 7;
        private const int UiStepConfigure = 8;
        private const int UiStepButtonRelease = 9;
        private const int UiStepDone = 10;
        private const int UiStepError = 20;
        private const int UiStep1YP2SearchVersion = 31;
        private const int UiStep1YP2Configuration = 32;
        
        /// <summary>
        /// Current step; scan results, Next and Back all branch on it, so UpdateStep sets it before
        /// building the fragment.
        /// </summary>
        private int uiStep = UiStepStart;
        /// <summary>
        /// Name typed by the user; it stays null until SetDeviceName is called and is written to
        /// the device in ExecuteDone.
        /// </summary>
        private string deviceName;
        /// <summary>
        /// Localized labels loaded in SetupUI and combined into the status line shown for each
        /// scanned device.
        /// </summary>
        private string wiredButtons;
        private string channelOn;
        private string channelOff;
        /// <summary>
        /// Modes picked through SetButtonConfiguration; they stay 0 unless set and are sent as
        /// buttons 1 and 2 during binding.
        /// </summary>
        private int button1Mode;
        private int button2Mode;
        /// <summary>
        /// Guards against launching the upgrade activity again while scans keep reporting an old
        /// firmware; OnActivityResult clears it.
        /// </summary>
        private bool isInUpgrade;
        /// <summary>
        /// Kept so each scan result can refresh the list that is on screen; it is replaced every
        /// time the list step is shown.
        /// </summary>
        private BleDeviceInitListFragment listFragment;

        public DeviceListAdapter DeviceListAdapter { get; private set; }
        public bool IsReplace { get; private set; }

        #region Activity Lifecycle
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetupData();
        }

        private void SetupData()
        {
            // Only the "1YP2" tag sets the base-class AdvertiseNonConnectable flag; other tags
            // leave it unchanged.
            if (Intent.GetStringExtra(Parameters.DeviceTag) == "1YP2")
            {
                AdvertiseNonConnectable = true;
            }
        }

        /// <summary>
        /// Handles the forced-upgrade result. On success the device is woken and its version is
        /// read again, so the firmware check repeats. On any other result the user goes back to the
        /// list.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == RequestForcedUpgrade)
            {
                // Cleared first, so that a later scan showing a version still below 5 can start
                // the upgrade again.
                isInUpgrade = false;

                if (resultCode == Result.Ok)
                {
                    UpdateStep(UiStep1YP2SearchVersion);
                    AwakeDevices(Device, 10000);
                }
                else
                {
                    UpdateStep(UiStepList);
                }
            }
        }
        #endregion

        #region Methods: UI Management
        protected override void SetupUI()
        {
            base.SetupUI();

            Window.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);

            wiredButtons = Resources.GetString(Resource.String.finder_ble_wired_buttons);
            channelOn = Resources.GetString(Resource.String.finder_ble_channel_status_open);
            channelOff = Resources.GetString(Resource.String.finder_ble_channel_status_close);

            DeviceListAdapter = new DeviceListAdapter(this);
        }

        /// <summary>
        /// Loads plant data through the base class only when no plant has been loaded yet. If that
        /// load already provides a Device, search and selection are skipped and the flow starts at
        /// naming.
        /// </summary>
        protected override async Task UpdateData()
        {
            int nextStep = 0;

            if (Plant == null)
            {
                await base.UpdateData();

                if (Device != null)
                {
                    nextStep = UiStepName;
                }
            }

            // Read on every call, so the replace flag always follows the intent extra.
            IsReplace = Intent.GetBooleanExtra(Parameters.DeviceIsReplace, false);

            if (nextStep > 0)
            {
                UpdateStep(nextStep);
            }
        }

        /// <summary>
        /// Puts the family-specific title on the toolbar once the device type is known, and on the
        /// first pass moves from Start to Search, which starts the visible flow.
        /// </summary>
        protected override void UpdateUI()
        {
            if (DeviceInfo != null)
            {
                using (var platform = new Platform(this))
                {
                    Toolbar.Title = UXBleDeviceUtils.GetDeviceString(platform, DeviceInfo.Tag, "init_title");
                }
            }

            if (uiStep == UiStepStart)
            {
                UpdateStep(UiStepSearch);
            }
        }

        /// <summary>
        /// Shows the fragment for a step and sets the progress, Next and Back controls to match it.
        /// Start, ButtonCheck and unknown values create no fragment, so the current screen stays
        /// while uiStep still changes.
        /// </summary>
        private void UpdateStep(int nextStep)
        {
            uiStep = nextStep;

            AndroidX.Fragment.App.Fragment fragment = null;

            switch (uiStep)
            {
                default:
                case UiStepStart:
                    {
                        break;
                    }

                case UiStepSearch:
                    {
                        fragment = new BleDeviceInitSearchFragment();
                        ShowProgress();
                        HideBack();
                        break;
                    }

                case UiStepList:
                    {
                        // The list fragment is also kept in listFragment so that
                        // HandleScanResultImpl can refresh it.
                        fragment = (listFragment = new BleDeviceInitListFragment());
                        SetStepperVisibility(Android.Views.ViewStates.Gone);
                        break;
                    }

                case UiStepName:
                    {
                        fragment = new BleDeviceInitNameFragment();
                        ShowNext(true);
                        ShowBack(false);
                        break;
                    }

                case UiStepButtonCheck:
                    {
                        break;
                    }

                case UiStepButtonPress:
                    {
                        fragment = new BleDeviceInitButtonPressFragment();
                        ShowProgress();
                        break;
                    }

                case UiStepBind:
                    {
                        fragment = new BleDeviceInitBindFragment();
                        ShowProgress();
                        ShowBack(true);
                        break;
                    }

                case UiStepConfigure:
                    {
                        fragment = new BleDeviceInitConfigureFragment();
                        ShowProgress();
                        ShowBack(true);
                        break;
                    }

                case UiStepButtonRelease:
                    {
                        fragment = new BleDeviceInitButtonReleaseFragment();
                        ShowProgress();
                        ShowBack(true);
                        break;
                    }

                case UiStepDone:
                    {
                        fragment = new BleDeviceInitDoneFragment();
                        ShowNext(false);
                        HideBack();
                        break;
                    }

                case UiStepError:
                    {
                        fragment = new BleDeviceInitErrorFragment();
                        ShowNext(false);
                        HideBack();
                        break;
                    }

                case UiStep1YP2Configuration:
                    {
                        fragment = new BleDeviceInit1YP2ConfigurationFragment();
                        ShowNext(false);
                        ShowBack(false);
                        break;
                    }

                case UiStep1YP2SearchVersion:
                    {
                        fragment = new BleDeviceInit1YP2SearchVersionFragment();
                        ShowProgress();
                        HideBack();
                        break;
                    }
            }

            if (fragment != null)
            {
                // Each fragment gets the device tag (empty when none is chosen) and a display
                // name, taken in order from the typed name, the clone source's name and then the
                // selected device's name.
                fragment.Arguments = (fragment.Arguments ?? new Bundle());
                fragment.Arguments.PutString(Parameters.DeviceTag, DeviceInfo?.Tag ?? "");
                fragment.Arguments.PutString(Parameters.DeviceName, deviceName ?? DeviceCloneFrom?.Name ?? Device?.Name);

                // Replacing the fragment in layout_content, tagged for example "STEP-4" for
                // naming, keeps exactly one step fragment visible.
                SupportFragmentManager
                    .BeginTransaction()
                    .Replace(Resource.Id.layout_content, fragment, $"STEP-{uiStep}")
                    .Commit();
            }
        }
        #endregion

        #region Methods: Device Management
        /// <summary>
        /// Scan callbacks are moved onto the UI thread because the handler changes the adapter and
        /// swaps fragments.
        /// </summary>
        protected override void HandleScanResult(object sender, ScanResultEventArgs args)
        {
            RunOnUiThread(() => { HandleScanResultImpl(sender, args); });
        }

        /// <summary>
        /// Routes one advertisement according to the current step: it adds to the list during
        /// search and list, checks firmware during version search, and detects a button press while
        /// waiting for one.
        /// </summary>
        private void HandleScanResultImpl(object sender, ScanResultEventArgs args)
        {
            // Once a device type is chosen, advertisements from other tags are dropped.
            if ((DeviceInfo != null) && (args.Device.Device.Tag != DeviceInfo.Tag)) return;

            var device = args.Device;
            var data = device.Device.Data;
            // Both button states come from the advertised data and are reused below for the list
            // label and for press detection.
            var button1Status = BleDeviceSupport.GetDeviceButtonStatus(device.Device.Tag, data, 1);
            var button2Status = BleDeviceSupport.GetDeviceButtonStatus(device.Device.Tag, data, 2);

            if ((uiStep == UiStepList) || (uiStep == UiStepSearch))
            {
                // Lists only devices whose address, compared ignoring case, is not already in the
                // plant; a null plant list lets every device through.
                if ((PlantDevices == null) || PlantDevices.All(x => !string.Equals(x.Address, device.Device.Address, StringComparison.OrdinalIgnoreCase)))
                {
                    // Builds a label of the form "<wired label>: <button 1 state>/<button 2
                    // state>", for example on/off when only button 1 reports On.
                    device.Info2 = $"{wiredButtons}: {(button1Status == DeviceStatus.On ? channelOn : channelOff)}/{(button2Status == DeviceStatus.On ? channelOn : channelOff)}";
                    DeviceListAdapter.Update(device, false);
                }
            }

            // The first listed device switches the screen from the searching view to the list.
            if ((uiStep == UiStepSearch) && (DeviceListAdapter.ItemCount > 0))
            {
                UpdateStep(UiStepList);
            }

            if (uiStep == UiStepList)
            {
                listFragment?.UpdateUI();
            }

            // Waits for an advertisement from the selected address that reports a non-negative
            // firmware version, then copies its data and version onto Device.
            if ((uiStep == UiStep1YP2SearchVersion) && (Device.Address == device.Device.Address) && (device.Device.FirmwareVersion >= 0))
            {
                Device.Data = device.Device.Data;
                Device.FirmwareVersion = device.Device.FirmwareVersion;

                // Firmware below 5 forces the upgrade activity; version 5 or later calls
                // HandleNext, which moves from version search to naming.
                if (Device.FirmwareVersion < 5)
                {
                    if (!isInUpgrade)
                    {
                        isInUpgrade = true;

                        var intent = new Intent(this, typeof(BleDeviceUpgradeActivity));
                        intent.PutExtra(Parameters.PlantId, Plant.Id);
                        intent.PutExtra(Parameters.DeviceTag, Device.Tag);
                        intent.PutExtra(Parameters.DeviceAddress, Device.Address);
                        intent.PutExtra(Parameters.DeviceIsForcedUpgrade, true);

                        StartActivityForResult(intent, RequestForcedUpgrade);
                    }
                }
                else
                {
                    HandleNext(this, EventArgs.Empty);
                }
            }

            // While waiting for a press, either button reporting On on the selected device starts
            // binding. UpdateStep runs first, so later scans no longer match this step.
            if ((uiStep == UiStepButtonPress) && (Device.Address == args.Device.Device.Address))
            {
                if ((button1Status == DeviceStatus.On) || (button2Status == DeviceStatus.On))
                {
                    UpdateStep(UiStepBind);
                    ExecuteBind();
                }
            }
        }

        /// <summary>
        /// Moves forward from the current step. Steps without their own case go to uiStep + 1, for
        /// example Bind (7) to Configure (8). Done returns the device Id to the caller and closes
        /// the activity, and Error goes back to naming so the user can retry.
        /// </summary>
        protected override void HandleNext(object sender, EventArgs e)
        {
            switch (uiStep)
            {
                case UiStep1YP2SearchVersion:
                {
                    UpdateStep(UiStepName);
                    break;
                }

                case UiStepName:
                {
                    // After naming, devices that support button configuration get the extra
                    // configuration step before the press step.
                    if (Is1YxxWithButtonsConfigurationSupport())
                    {
                        UpdateStep(UiStep1YP2Configuration);
                    }
                    else
                    {
                        UpdateStep(UiStepButtonPress);
                    }
                    break;
                }

                case UiStep1YP2Configuration:
                {
                    UpdateStep(UiStepButtonPress);
                    break;
                }

                case UiStepDone:
                {
                    var data = new Intent();
                    data.PutExtra(Parameters.ButtonId, Device.Id);
                    SetResult(Result.Ok, data);
                    Finish();
                    break;
                }

                case UiStepError:
                {
                    UpdateStep(UiStepName);
                    break;
                }

                default:
                {
                    UpdateStep(uiStep + 1);
                    break;
                }
            }
        }

        /// <summary>
        /// Back only works on the naming and button-press steps; on every other step it does
        /// nothing.
        /// </summary>
        protected override void HandleBack(object sender, EventArgs e)
        {
            switch (uiStep)
            {
                case UiStepName:
                {
                    UpdateStep(UiStepList);
                    break;
                }

                case UiStepButtonPress:
                {
                    UpdateStep(UiStepName);
                    break;
                }
            }
        }
        #endregion

        #region Methods: Device Initialization
        /// <summary>
        /// Binds the selected device. It stores the device and its keys, builds one BLE transaction
        /// that sends the master key, any slave keys, clone settings and button modes, runs it, and
        /// then finishes or shows the error.
        /// </summary>
        private async void ExecuteBind()
        {
            Exception exception = null;
            Key masterKey = null;
            IList<Key> keys = null;

            using (var db = Platform.GetDatabase(this))
            {
                // Looks up the address within the current plant, so that binding the same hardware
                // again reuses its record instead of creating a second one.
                var existing = await db.LoadDeviceByAddress(Plant.Handle, Device.Address);

                if (existing == null)
                {
                    Device = await db.CreateDevice(Device, Plant.Handle);
                }
                else
                {
                    // A reused record takes the fresh advertisement data and firmware, and its old
                    // master and slave keys are deleted so new ones can be written below.
                    existing.Data = Device.Data;
                    existing.LastSave = DateTime.UtcNow;
                    existing.FirmwareVersion = Device.FirmwareVersion;
                    await db.UpdateDevice(existing);
                    await db.DeleteKeys(existing.Handle, Key.TypeMaster);
                    await db.DeleteKeys(existing.Handle, Key.TypeSlave);
                    Device = existing;
                }

                if (DeviceCloneFrom != null)
                {
                    // When cloning, the source's master key secret and counter are copied onto the
                    // new device, and the source's slave keys are loaded for reuse.
                    masterKey = await db.LoadKeyByDevice(DeviceCloneFrom.Handle, Key.TypeMaster);
                    masterKey = await db.CreateKey(Device.Handle, Key.TypeMaster, masterKey.Secret, k => k.Counter = masterKey.Counter);
                    keys = await db.LoadKeysByDevice(DeviceCloneFrom.Handle, Key.TypeSlave);
                }


                // 13xx and 15xx devices get ten slave key slots, numbered 1 to 10. A slot takes
                // the clone source's secret for the same index when there is one, and a random key
                // otherwise. SingleOrDefault throws if the source holds two keys with the same
                // index.
                if (DeviceInfo.Is13xxFamily || DeviceInfo.Is15xxFamily)
                {
                    for (int index = 1; index <= 10; ++index)
                    {
                        var slaveKey = keys?.SingleOrDefault(x => x.Index == index);

                        if (slaveKey != null)
                        {
                            slaveKey = await db.CreateKey(Device.Handle, Key.TypeSlave, slaveKey.Secret, k => k.Index = index);
                        }
                        else
                        {
                            slaveKey = await db.CreateRandomKey(Device.Handle, Key.TypeSlave, k => k.Index = index);
                        }
                    }

                    // Reloaded so that keys holds the new device's own slave keys rather than the
                    // source's.
                    keys = await db.LoadKeysByDevice(Device.Handle, Key.TypeSlave);
                }
            }

            // A cloned master key is reused; otherwise the encoder is set up through
            // CreateWithMasterKey.
            Encoder = (masterKey != null) ? BleDeviceEncoder.CreateWithKey(Device, masterKey) : await BleDeviceEncoder.CreateWithMasterKey(Device);

            var (connectionDelay, commandDelay, _, _) = BleDeviceSupport.GetDeviceDelays(DeviceInfo.Tag);
            // The first write carries the encoded master key secret. Its write callback shows the
            // button-release step, and the reply must start with 0 before the callback shows the
            // configure step.
            var cypheredMasterKey = await Encoder.EncodeCommand((byte)BleCommand.Create, Encoder.Key.Secret, UiStep1YP2Configuration);
            var btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                .UseFastConnection(commandDelay, connectionDelay)
                .Write(BleDeviceData.UuidCommands.ToUUID(), cypheredMasterKey, uuid => UpdateStep(UiStepButtonRelease))
                .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0)
                .Callback(() => UpdateStep(UiStepConfigure));

            // Published through Btm so that AddCloneConfigurationCommands and CloneFinderKey can
            // append their writes to this same transaction.
            Btm = btm;

            if (DeviceInfo.Is13xxFamily || DeviceInfo.Is15xxFamily)
            {
                for (int index = 1; index <= 10; ++index)
                {
                    // Slave keys are taken by position, so the key at position index - 1 is sent
                    // for slot index.
                    var slaveKey = keys[index - 1];
                    // The 19-byte payload begins with the key secret, followed by two zero bytes
                    // and the slot number; slot 3, for example, ends 0, 0, 3.
                    var secret = new byte[19];

                    Array.Copy(slaveKey.Secret, secret, slaveKey.Secret.Length);
                    secret[16] = 0;
                    secret[17] = 0;
                    secret[18] = (byte)index;

                    var cypheredSlaveKey = await Encoder.EncodeCommand((byte)BleCommand.Slave, secret, UiStep1YP2Configuration);

                    // Besides a reply starting with 0, the extra predicate also accepts a reply
                    // that starts with 255 and is at least 20 bytes long.
                    btm.Write(BleDeviceData.UuidCommands.ToUUID(), cypheredSlaveKey)
                       .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0, null, b => (b[0] == 0) || ((b[0] == 255) && (b.Length >= 20)));
                }

                // Clone settings are added after the slave keys, so they run in the same
                // connection once the keys are in place.
                if (DeviceCloneFrom != null)
                {
                    await AddCloneConfigurationCommands(DeviceCloneFrom, Device);
                }

                // Reads back the channel settings into Device. Channel 2 is read only for
                // two-channel 13xx models; 1321 has a single channel.
                btm.Read(BleDeviceData.UuidChannel1.ToUUID(), (u, d) => HandleChannelRead(1, d));

                if (DeviceInfo.Is13xxFamily && (Device.Tag != Device.Tag1321))
                {
                    btm.Read(BleDeviceData.UuidChannel2.ToUUID(), (u, d) => HandleChannelRead(2, d));
                }
            }

            // Sends each button's mode as a 24-byte payload with the button number at byte 16 and
            // the mode at byte 19.
            if (Is1YxxWithButtonsConfigurationSupport())
            {
                var button1Configuration = new byte[24]; button1Configuration[16] = 1; button1Configuration[19] = (byte)button1Mode;
                var cypheredButton1Configuration = await Encoder.EncodeCommand((byte)BleCommand.FinderButtonConfiguration, button1Configuration, UiStep1YP2Configuration);

                btm.Write(BleDeviceData.UuidCommands.ToUUID(), cypheredButton1Configuration)
                   .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0);

                var button2Configuration = new byte[24]; button2Configuration[16] = 2; button2Configuration[19] = (byte)button2Mode;
                var cypheredButton2Configuration = await Encoder.EncodeCommand((byte)BleCommand.FinderButtonConfiguration, button2Configuration, UiStep1YP2Configuration);

                btm.Write(BleDeviceData.UuidCommands.ToUUID(), cypheredButton2Configuration)
                   .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0);
            }

            try
            {
                // Runs the whole transaction; any failure is kept and handled after Btm has been
                // cleared.
                await btm.Start();
            }
            catch (Exception e)
            {
                exception = e;
            }
            finally
            {
                // Cleared in every case so that nothing can append to a transaction that has
                // ended.
                Btm = null;
            }

            // On failure the flow stops at the error step; ExecuteDone and the done step are
            // reached only after a successful run.
            if (exception != null)
            {
                await ShowError(exception);
                return;
            }

            await ExecuteDone();

            UpdateStep(UiStepDone);
        }

        /// <summary>
        /// Parses one channel's read-back bytes into Device using the parser for its family; other
        /// families are ignored.
        /// </summary>
        private void HandleChannelRead(int channel, byte[] data)
        {
            if (DeviceInfo.Is13xxFamily)
            {
                Device13xxData.UpdateDeviceConfiguration(Device, channel, data);
            }
            else if (DeviceInfo.Is15xxFamily)
            {
                Device15xxData.UpdateDeviceConfiguration(Device, channel, data);
            }
        }

        /// <summary>
        /// Appends to Btm the commands that copy the origin device's setup onto the new hardware:
        /// channel settings, scenario virtual buttons with their physical-button links, and the
        /// paired device and finder button keys. It must run after Btm is set in ExecuteBind.
        /// </summary>
        private async Task AddCloneConfigurationCommands(Device origin, Device clone)
        {
            if (DeviceInfo.Is13xxFamily)
            {
                Device13xxData data = null;

                // The origin's tag chooses the parser: 1321 uses the one-channel layout and the
                // other listed tags use the two-channel layout.
                switch (origin.Tag)
                {
                    case Device.Tag1321: data = Device13xx1ChData.Deserialize(origin); break;
                    case Device.Tag1322: data = Device13xx2ChData.Deserialize(origin); break;
                    case Device.Tag1372: data = Device13xx2ChData.Deserialize(origin); break;
                    case Device.Tag13S2: data = Device13xx2ChData.Deserialize(origin); break;
                }

                data.Normalize();

                // Channel bytes are built for the new device's tag, so the layout follows the
                // target even when the origin model differs.
                var channel1Configuration = await Encoder.EncodeCommand((byte) BleCommand.Channel, data.GetChannelBytes(Device.Tag, 1), UiStep1YP2Configuration);

                Btm.Write(BleDeviceData.UuidChannel1.ToUUID(), channel1Configuration)
                   .Check(BleDeviceData.UuidChannel1.ToUUID(), b => b[0] == 0);

                if (Device.Tag != Device.Tag1321)
                {
                    var channel2Configuration = await Encoder.EncodeCommand((byte)BleCommand.Channel, data.GetChannelBytes(Device.Tag, 2), UiStep1YP2Configuration);

                    Btm.Write(BleDeviceData.UuidChannel2.ToUUID(), channel2Configuration)
                       .Check(BleDeviceData.UuidChannel2.ToUUID(), b => b[0] == 0);
                }
            }
            else if (DeviceInfo.Is15xxFamily)
            {
                var channelConfiguration = Device15xxData.Deserialize(origin);

                channelConfiguration.Normalize();

                var configuration = await Encoder.EncodeCommand((byte) BleCommand.Channel, channelConfiguration.GetChannelBytes(1), UiStep1YP2Configuration);

                Btm.Write(BleDeviceData.UuidChannel1.ToUUID(), configuration)
                   .Check(BleDeviceData.UuidChannel1.ToUUID(), b => b[0] == 0);
            }

            using (var db = Platform.GetDatabase(this))
            {
                // For each scenario with a configuration, three writes are sent in order: select
                // the virtual button slot, write that virtual button's secret and channel states,
                // and optionally link a physical button key.
                foreach (var scenarioInformation in await db.ListScenariosByDeviceHandle(origin.Handle, 0))
                {
                    if (scenarioInformation.Scenario.Configuration != null)
                    {
                        var scenarioConfiguration = JsonConvert.DeserializeObject<ScenarioConfiguration>(scenarioInformation.Scenario.Configuration);
                        // The 21-byte selection payload is all zeros except the scenario index at
                        // byte 20.
                        var virtualButtonIndex = new byte[21]; virtualButtonIndex[20] = (byte)scenarioInformation.Scenario.Index;
                        var cypheredVirtualButtonIndex = await Encoder.EncodeCommand((byte)BleCommand.VirtualButtonIndex, virtualButtonIndex, UiStep1YP2Configuration);

                        Btm.Write(BleDeviceData.UuidCommands.ToUUID(), cypheredVirtualButtonIndex)
                           .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0);

                        var scenarioArgument = new byte[24];
                        Array.Copy(scenarioInformation.VirtualButton.Secret, scenarioArgument, scenarioInformation.VirtualButton.Secret.Length);
                        scenarioArgument[20] = (byte)scenarioInformation.Scenario.Index;

                        // 13xx tags carry channel states at bytes 21 and 22, while the listed 15xx
                        // tags carry only byte 21; any other tag leaves both at zero.
                        switch (Device.Tag)
                        {
                            case Device.Tag1321:
                            case Device.Tag1322:
                            case Device.Tag1372:
                            case Device.Tag13S2:
                            {
                                scenarioArgument[21] = (byte)scenarioConfiguration.Channel1;
                                scenarioArgument[22] = (byte)scenarioConfiguration.Channel2;
                                break;
                            }

                            case "1571":
                            case Device.Tag1521:
                            case "1521LED":
                            {
                                scenarioArgument[21] = (byte)scenarioConfiguration.Channel1;
                                break;
                            }
                        }

                        cypheredVirtualButtonIndex = await Encoder.EncodeCommand((byte)BleCommand.VirtualButton, scenarioArgument, UiStep1YP2Configuration);

                        Btm.Write(BleDeviceData.UuidCommands.ToUUID(), cypheredVirtualButtonIndex)
                           .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0);

                        if (scenarioInformation.Button != null)
                        {
                            byte[] buttonKey = scenarioInformation.ButtonKey.Secret;
                            scenarioArgument = new byte[24];
                            Array.Copy(buttonKey, scenarioArgument, buttonKey.Length);
                            // Byte 17 holds one plus a bit mask for the button; for example,
                            // button 2 gives (1 << 2) + 1 = 5. Byte 19 is set to 2 and byte 20
                            // holds the scenario index.
                            scenarioArgument[17] = (byte)(((1 << scenarioInformation.ButtonKey.Button) + 1));
                            scenarioArgument[19] = 2;
                            scenarioArgument[20] = (byte)scenarioInformation.Scenario.Index;

                            cypheredVirtualButtonIndex = await Encoder.EncodeCommand((byte)BleCommand.Cyphered, scenarioArgument, UiStep1YP2Configuration);

                            Btm.Write(BleDeviceData.UuidCommands.ToUUID(), cypheredVirtualButtonIndex)
                               .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0);
                        }
                    }
                }

                // Gathers button keys for channel 1 and, on two-channel 13xx models, channel 2 as
                // well; each pair is then sent with the auto-pair flag set on both keys.
                var deviceButtons = await db.ListDeviceButtonsByDevice(origin.Handle, 1);

                if (DeviceInfo.Is13xxFamily && (Device.Tag != Device.Tag1321))
                {
                    var deviceButtons2 = await db.ListDeviceButtonsByDevice(origin.Handle, 2);
                    deviceButtons = deviceButtons.Concat(deviceButtons2).ToList();
                }

                foreach (var (_, key1, key2) in CreateAutoPairs(deviceButtons))
                {
                    await CloneFinderKey(key1, key2 != null);

                    if (key2 != null)
                    {
                        await CloneFinderKey(key2, true);
                    }
                }

                var finderButton = await db.ListFinderButtonsByDevice(origin.Handle, 1);

                if (DeviceInfo.Is13xxFamily && (Device.Tag != Device.Tag1321))
                {
                    var finderButton2 = await db.ListFinderButtonsByDevice(origin.Handle, 2);
                    finderButton = finderButton.Concat(finderButton2).ToList();
                }

                foreach (var (_, key1, key2) in CreateAutoPairs(finderButton))
                {
                    await CloneFinderKey(key1, key2 != null);

                    if (key2 != null)
                    {
                        await CloneFinderKey(key2, true);
                    }
                }
            }
        }

        /// <summary>
        /// Splits button keys into auto pairs. Keys are grouped by button handle and channel, and a
        /// group with one key is returned alone. Larger groups are sorted by Index, then Button,
        /// and two neighbours whose Index and Button both rise by exactly one form a pair. For
        /// example, keys (Index 1, Button 0), (2, 1) and (5, 2) give the pair of the first two and
        /// then the third alone.
        /// </summary>
        private IEnumerable<(TButton, Key, Key)> CreateAutoPairs<TButton>(IList<Tuple<TButton, Key>> buttonsAndKeys)
        {
            var autoPairs = from x in buttonsAndKeys
                            group x by new { x.Item2.DeviceButtonHandle, x.Item2.Channel } into g
                            select g;

            foreach (var autoPair in autoPairs)
            {
                if (autoPair.Count() == 1)
                {
                    yield return (autoPair.First().Item1, autoPair.First().Item2, null);
                }
                else
                {
                    var keys = (from x in autoPair select x.Item2).OrderBy(x => x.Index).ThenBy(x => x.Button).ToArray();

                    for (int index = 0; index < keys.Length; ++index)
                    {
                        var key1 = keys[index];
                        var key2 = (index < (keys.Length - 1)) ? keys[index + 1] : null;

                        if ((key2 != null) && (key1.Channel == key2.Channel) && (key1.Index == (key2.Index - 1)) && (key1.Button == (key2.Button - 1)))
                        {
                            yield return (autoPair.First().Item1, key1, key2);
                            // Skips the second key of the pair so that it is not returned again as
                            // a single key.
                            ++index;
                        }
                        else
                        {
                            yield return (autoPair.First().Item1, key1, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends one button key as a 20-byte payload: the secret first, then the channel at byte
        /// 16, one plus the button's bit mask at byte 17 (button 1 gives 3), the index at byte 18
        /// and the auto-pair flag at byte 19.
        /// </summary>
        private async Task CloneFinderKey(Key key, bool isAutoPair)
        {
            var command = new byte[20];
            Array.Copy(key.Secret, command, key.Secret.Length);
            command[16] = (byte)key.Channel;
            command[17] = (byte)(((1 << key.Button) + 1));
            command[18] = (byte)key.Index;
            command[19] = (byte)(isAutoPair ? 1 : 0);

            var cypheredCommand = await Encoder.EncodeCommand((byte)BleCommand.Cyphered, command, UiStep1YP2Configuration);

            Btm.Write(BleDeviceData.UuidCommands.ToUUID(), cypheredCommand)
               .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0);
        }

        /// <summary>
        /// Writes into the database what AddCloneConfigurationCommands sent to the hardware. Each
        /// configured scenario is recreated under the clone with the same index, name and virtual
        /// button, and every device button key and finder button key is copied onto Device with its
        /// handle, channel, button and index.
        /// </summary>
        private async Task ExecuteCloneDatabaseUpdate(Device origin, Device clone)
        {
            using (var db = Platform.GetDatabase(this))
            {
                foreach (var scenarioInformation in await db.ListScenariosByDeviceHandle(origin.Handle, 0))
                {
                    if (scenarioInformation.Scenario.Configuration != null)
                    {
                        var scenarioConfiguration = JsonConvert.DeserializeObject<ScenarioConfiguration>(scenarioInformation.Scenario.Configuration);
                        var newScenarioInformation = new ScenarioInfo
                        {
                            Scenario = new Scenario
                            {
                                DeviceHandle = clone.Handle,
                                Index = scenarioInformation.Scenario.Index,
                                Name = scenarioInformation.Scenario.Name
                            },
                            VirtualButton = scenarioInformation.VirtualButton,
                            VirtualButtonKey = Key.FromVirtualButton(scenarioInformation.VirtualButton)
                        };

                        if (scenarioInformation.Button != null)
                        {
                            // A linked physical button key is rebuilt by type: an Enocean key
                            // comes from the device button, and a finder key comes from the finder
                            // device together with that device's master key.
                            var device = (scenarioInformation.ButtonKey.Type == Key.TypeFinderButton) ? await db.LoadDevice(scenarioInformation.Button.Handle) : null;

                            newScenarioInformation.Button = scenarioInformation.Button;
                            newScenarioInformation.ButtonKey = (scenarioInformation.ButtonKey.Type == Key.TypeEnocean) ? Key.FromDeviceButton(scenarioInformation.Button, scenarioInformation.ButtonKey.Button) : Key.FromFinderButton(device, await db.LoadKeyByDevice(device.Handle,  Key.TypeMaster), scenarioInformation.ButtonKey.Button);
                        }

                        await db.UpdateScenario(newScenarioInformation, scenarioConfiguration);
                    }
                }

                var deviceKeys = await db.ListDeviceButtonsByDevice(origin.Handle, 1);

                if (DeviceInfo.Is13xxFamily && (Device.Tag != Device.Tag1321))
                {
                    var deviceKeys2 = await db.ListDeviceButtonsByDevice(origin.Handle, 2);
                    deviceKeys = deviceKeys.Concat(deviceKeys2).ToList();
                }

                foreach (var clonedKey in from x in deviceKeys select x.Item2)
                {
                    await db.CreateKey(Device.Handle, clonedKey.Type, clonedKey.Secret, k =>
                    {
                        k.DeviceButtonHandle = clonedKey.DeviceButtonHandle;
                        k.Channel = clonedKey.Channel;
                        k.Button = clonedKey.Button;
                        k.Index = clonedKey.Index;
                    });
                }

                var finderKeys = await db.ListFinderButtonsByDevice(origin.Handle, 1);

                if (DeviceInfo.Is13xxFamily && (Device.Tag != Device.Tag1321))
                {
                    var finderKeys2 = await db.ListFinderButtonsByDevice(origin.Handle, 2);
                    finderKeys = finderKeys.Concat(finderKeys2).ToList();
                }

                foreach (var clonedKey in from x in finderKeys select x.Item2)
                {
                    await db.CreateKey(Device.Handle, clonedKey.Type, clonedKey.Secret, k =>
                    {
                        k.DeviceButtonHandle = clonedKey.DeviceButtonHandle;
                        k.Channel = clonedKey.Channel;
                        k.Button = clonedKey.Button;
                        k.Index = clonedKey.Index;
                    });
                }
            }
        }

        /// <summary>
        /// Saves the typed name, also as channel 1's name on 15xx, then applies replace and clone
        /// updates before refreshing the plant. It runs only after a successful transaction.
        /// </summary>
        private async Task ExecuteDone()
        {
            using (var platform = new Platform(this))
            {
                using (var db = platform.GetDatabase())
                {
                    Device.Name = deviceName;

                    if (DeviceInfo.Is15xxFamily)
                    {
                        Device.SetDeviceChannelName(1, deviceName);
                    }

                    await db.UpdateDevice(Device);

                    // Replace runs before the clone data copy, both using DeviceCloneFrom as the
                    // source device.
                    if (IsReplace)
                    {
                        await db.ReplaceDevice(DeviceCloneFrom, Device);
                    }

                    if (DeviceCloneFrom != null)
                    {
                        await ExecuteCloneDatabaseUpdate(DeviceCloneFrom, Device);
                    }

                    await LanviVex.UpdatePlant(platform, Plant.Handle);
                }
            }
        }

        /// <summary>
        /// Called only when the BLE transaction fails. If an encoder was created, the device record
        /// saved in ExecuteBind is deleted by Id before the error screen is shown.
        /// </summary>
        private async Task ShowError(Exception e)
        {
            if (Encoder != null)
            {
                Platform.Debug($"(DEVICE INIT) Exception occurred while configuring device: {e}");
                Platform.Debug("(DEVICE INIT) Removing temporary master key and all slave keys");

                using (var db = Platform.GetDatabase(this))
                {
                    await db.DeleteDevice(Device.Id);
                }
            }

            UpdateStep(UiStepError);
        }

        /// <summary>
        /// Asks DeviceInfo whether the selected device's tag and firmware version support button
        /// configuration; with no device selected, nulls are passed.
        /// </summary>
        private bool Is1YxxWithButtonsConfigurationSupport()
        {
            return Common.DeviceInfo.IsFinderButton(Device?.Tag, Device1YxxFeatures.ButtonsConfigurationSupport, Device?.FirmwareVersion);
        }
        #endregion

        #region Methods: IDeviceManager
        void DeviceListAdapter.IDeviceManager.DeviceDelete(IDisplayDevice item)
        {
        }

        /// <summary>
        /// Choosing a list entry makes it the active device, resolves its type from the tag, wakes
        /// it and starts waiting for its firmware version in the scan results.
        /// </summary>
        void DeviceListAdapter.IDeviceManager.DeviceClick(IDisplayDevice item)
        {
            using (var platform = new Platform(this))
            {
                Device = item.Device;
                DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
            }

            AwakeDevices(Device, 10000);
            UpdateStep(UiStep1YP2SearchVersion);
        }
        #endregion

        #region Methods: Device Management
        /// <summary>
        /// Called by the naming fragment; whether the name is blank is passed to ShowNext.
        /// </summary>
        public void SetDeviceName(string name)
        {
            deviceName = name;
            ShowNext(string.IsNullOrWhiteSpace(name));
        }

        /// <summary>
        /// Stores the mode for button 1 or 2 for use during binding; any other button number is
        /// ignored.
        /// </summary>
        public void SetButtonConfiguration(int button, int mode)
        {
            switch (button)
            {
                case 1: { button1Mode = mode; break; }
                case 2: { button2Mode = mode; break; }
            }
        }
        #endregion
    }
}
