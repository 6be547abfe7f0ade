/*
 * Runs a step-by-step screen that reconfigures the two buttons of a BLE device, swapping in one
 * fragment per value of uiStep. Scan results are handled on the UI thread. In the search step, a
 * matching advertisement copies the firmware and data into Device and reads the current button
 * modes over GATT. The mode-selection step then lets the user change those modes through
 * SetButtonConfiguration. A button press seen in a later advertisement triggers ExecuteConfigure,
 * which saves the device, writes one encoded command per button and refreshes the plant before the
 * done step. A failed GATT transaction goes to the error step, and from there Next returns to mode
 * selection.
 */
using System;
using System.Threading.Tasks;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Content.PM;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
	[Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/LantaTix")]
    public class Ble1YxxConfigureActivity : BleDeviceStepperBase
    {
        /// <summary>
        /// The step values are not contiguous, so HandleNext's plus-one default only shows a new
        /// fragment when the result has a case in UpdateStep; the error and mode-selection steps
        /// are entered explicitly.
        /// </summary>
        private const int UiStepStart = 1;
        private const int UiStepSearch = 2;
        private const int UiStepButtonPress = 6;
        private const int UiStepConfigure = 8;
        private const int UiStepDone = 10;
        private const int UiStepError = 20;
        private const int UiStep1YP2Configuration = 31;

        /// <summary>
        /// Starts at Start so that the first UpdateUI moves to Search; after that, UpdateUI leaves
        /// the step alone.
        /// </summary>
        private int uiStep = UiStepStart;
        /// <summary>
        /// Holds each button's mode as 0 or 1. They are filled from byte 5 of the channel reads or
        /// by the mode-selection fragment, and written into byte 19 of each configure command. They
        /// stay 0 when the firmware has no button-configuration support and no read takes place.
        /// </summary>
        private int button1Mode;
        private int button2Mode;
        /// <summary>
        /// Set when a read starts, so that repeated matching advertisements during the search step
        /// don't start a second read; cleared every time the search step is shown.
        /// </summary>
        private bool reading;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetupData();
        }

        private void SetupData()
        {
            AdvertiseNonConnectable = true;;
        }

        protected override void SetupUI()
        {
            base.SetupUI();
            // The screen stays on for the whole flow, which depends on advertisements arriving
            // while the user waits.
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
        }

        protected override void UpdateUI()
        {
            // The title is set only once DeviceInfo is known, but the move from Start to Search
            // happens either way.
            if (DeviceInfo != null)
            {
                using (var platform = new Platform(this))
                {
                    Toolbar.Title = Device.Name;
                }
            }

            if (uiStep == UiStepStart)
                UpdateStep(UiStepSearch);
        }

        /// <summary>
        /// uiStep is assigned before the switch because the fragment tag "STEP-n" and later scan
        /// handling both read it. Each case also sets the progress, back and next controls for its
        /// step.
        /// </summary>
        private void UpdateStep(int nextStep)
        {
            uiStep = nextStep;
            AndroidX.Fragment.App.Fragment fragment = null;

            switch (uiStep)
            {
                case UiStepSearch:
                    reading = false;
                    fragment = new Ble1YxxConfigureSearchFragment();
                    ShowProgress();
                    HideBack();
                    break;
                case UiStepButtonPress:
                    fragment = new Ble1YxxConfigureButtonPressFragment();
                    ShowProgress();
                    break;
                case UiStepConfigure:
                    fragment = new Ble1YxxConfigureConfigureFragment();
                    ShowProgress();
                    ShowBack(true);
                    break;
                case UiStepDone:
                    fragment = new Ble1YxxConfigureDoneFragment();
                    ShowNext(false);
                    HideBack();
                    break;
                case UiStepError:
                    fragment = new Ble1YxxConfigureErrorFragment();
                    ShowNext(false);
                    HideBack();
                    break;
                case UiStep1YP2Configuration:
                    fragment = new Ble1YxxConfigure1YP2ConfigurationFragment();
                    // The current modes go in as arguments so the radio buttons show the values
                    // read from the device or chosen earlier.
                    fragment.Arguments = new Bundle();
                    fragment.Arguments.PutInt(Ble1YxxConfigure1YP2ConfigurationFragment.ParameterButton1Mode, button1Mode);
                    fragment.Arguments.PutInt(Ble1YxxConfigure1YP2ConfigurationFragment.ParameterButton2Mode, button2Mode);
                    ShowNext(false);
                    ShowBack(false);
                    break;
            }

            if (fragment != null)
            {
                // Keeps any arguments the mode-selection case already added, then adds the device
                // tag and name; the tag falls back to an empty string when DeviceInfo is null.
                fragment.Arguments = fragment.Arguments ?? new Bundle();
                fragment.Arguments.PutString(Parameters.DeviceTag, DeviceInfo?.Tag ?? "");
                fragment.Arguments.PutString(Parameters.DeviceName, Device?.Name);

                SupportFragmentManager.BeginTransaction().Replace(Resource.Id.content, fragment, $"STEP-{uiStep}").Commit();
            }
        }

        /// <summary>
        /// Posts the work to the UI thread, where UpdateStep commits fragment transactions and the
        /// step fields are read and written.
        /// </summary>
        protected override void HandleScanResult(object sender, ScanResultEventArgs args)
        {
            RunOnUiThread(() =>
            {
                HandleScanResultImpl(sender, args);
            });
        }

        private void HandleScanResultImpl(object sender, ScanResultEventArgs args)
        {
            // Once DeviceInfo is known, results with a different tag are dropped; while it is
            // null, every result goes on to the address checks.
            if (DeviceInfo != null && args.Device.Device.Tag != DeviceInfo.Tag)
                return;

            var scanDevice = args.Device;
            // Button states are decoded from the advertisement payload for buttons 1 and 2; only
            // the button-press step uses them.
            var button1Status = BleDeviceSupport.GetDeviceButtonStatus(scanDevice.Device.Tag, scanDevice.Device.Data, 1);
            var button2Status = BleDeviceSupport.GetDeviceButtonStatus(scanDevice.Device.Tag, scanDevice.Device.Data, 2);
            
            if ((uiStep == UiStepSearch) && (Device.Address == scanDevice.Device.Address))
            {
                // Results with a negative firmware version are ignored, so Device only takes
                // values from an advertisement that has one.
                if (scanDevice.Device.FirmwareVersion < 0)
                    return;

                Device.FirmwareVersion = scanDevice.Device.FirmwareVersion;
                Device.Data = scanDevice.Device.Data;

                // ExecuteRead is started without being awaited; the reading flag keeps later
                // advertisements in the same search step from starting another read.
                if (!reading)
                {
                    reading = true;
                    ExecuteRead();
                }
            }

            // A press of either button on the same device moves to the configure step before the
            // writes start, so further press advertisements no longer match the button-press step.
            if ((uiStep == UiStepButtonPress) && (Device.Address == args.Device.Device.Address) &&
                ((button1Status == DeviceStatus.AlarmButtonPressed) || 
                 (button2Status == DeviceStatus.AlarmButtonPressed)))
            {
                UpdateStep(UiStepConfigure);
                ExecuteConfigure();
            }
        }

        /// <summary>
        /// Done returns the device id as the activity result and closes; Error goes back to mode
        /// selection; mode selection moves on to waiting for a press. Any other step adds one, e.g.
        /// Start (1) becomes Search (2).
        /// </summary>
        protected override void HandleNext(object sender, EventArgs e)
        {
            switch (uiStep)
            {
                case UiStepDone:
                    var result = new Intent();
                    result.PutExtra(Parameters.ButtonId, Device.Id);
                    SetResult(Result.Ok, result);
                    Finish();
                    break;
                case UiStepError:
                    UpdateStep(UiStep1YP2Configuration);
                    break;
                case UiStep1YP2Configuration:
                    UpdateStep(UiStepButtonPress);
                    break;
                default:
                    UpdateStep(uiStep + 1);
                    break;
            }
        }

        protected override void HandleBack(object sender, EventArgs e)
        {
            // Back only acts in the button-press step, where it returns to mode selection; every
            // other step ignores it.
            if (uiStep == UiStepButtonPress)
                UpdateStep(UiStep1YP2Configuration);
        }

        /// <summary>
        /// When the firmware supports button configuration, both channel characteristics are read
        /// in one transaction before mode selection is shown. Devices without that support skip the
        /// read and keep their current modes. On failure, ShowError shows the error step and mode
        /// selection is never reached.
        /// </summary>
        private async Task ExecuteRead()
        {
            var isProgramingSupported = Is1YxxWithButtonsConfigurationSupport();

            if (isProgramingSupported)
            {
                var (asyncTime, queryTimeout, writeTimeout, writeAsyncTime) = BleDeviceSupport.GetDeviceDelays(DeviceInfo.Tag);

                Btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                    .UseFastConnection(queryTimeout, asyncTime)
                    .Read(
                    BleDeviceData.UuidChannel1.ToUUID(),
                    (uuid, buffer) =>
                    {
                        // Only buffers of at least 32 bytes are used, taking byte 5 as the mode; a
                        // shorter buffer leaves the previous mode in place.
                        if (buffer.Length >= 32)
                            button1Mode = buffer[5];
                    })
                    .Read(
                        BleDeviceData.UuidChannel2.ToUUID(),
                        (uuid, buffer) =>
                        {
                            if (buffer.Length >= 32)
                                button2Mode = buffer[5];
                        });

                // The finally block clears Btm after success and after failure alike.
                try
                {
                    await Btm.Start();
                }
                catch (Exception ex)
                {
                    await ShowError(ex);
                    return;
                }
                finally { Btm = null; }
            }

            UpdateStep(UiStep1YP2Configuration);
        }

        /// <summary>
        /// The stored record is looked up by plant handle and address, updated with the firmware
        /// and data from the last advertisement, and saved. Device is then replaced by that record,
        /// whose Id HandleNext returns from the done step.
        /// </summary>
        private async Task ExecuteConfigure()
        {
            using (var db = Platform.GetDatabase(this))
            {
                var existing = await db.LoadDeviceByAddress(Plant.Handle, Device.Address);
                existing.Data = Device.Data;
                existing.FirmwareVersion = Device.FirmwareVersion;
                await db.UpdateDevice(existing);
                Device = existing;
            }

            // The encoder is created after Device is replaced, so it is built from the stored
            // record.
            Encoder = await BleDeviceEncoder.CreateWithMasterKey(Device);

            var isProgramingSupported = Is1YxxWithButtonsConfigurationSupport();

            if (isProgramingSupported)
            {
                var (asyncTime, queryTimeout, writeTimeout, writeAsyncTime) = BleDeviceSupport.GetDeviceDelays(DeviceInfo.Tag);

                Btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                    .UseFastConnection(queryTimeout, asyncTime);

                byte[] data = null;


                // REF1 button
                var command1Data = new byte[24];
                // The 24-byte payload is zero except byte 16, which selects the button, and byte
                // 19, which holds its mode; e.g. button1Mode 1 sets byte 19 to 1. It is encoded to
                // 32 bytes.
                command1Data[16] = 1; // Configure REF1
                command1Data[19] = (byte)button1Mode;

                data = await Encoder.EncodeCommand(0x10, command1Data, 32); //constant 0x10 means configure

                // Each button gets a write to the commands characteristic followed by a check that
                // passes only when the first byte is 0. Both pairs are added to the same Btm,
                // which runs them when Start is called below.
                Btm.Write(BleDeviceData.UuidCommands.ToUUID(), data)
                    .Check(BleDeviceData.UuidCommands.ToUUID(),
                        (b) =>
                        {
                            return (b[0] == 0);
                        });

                // REF2 button
                var command2Data = new byte[24];
                command2Data[16] = 2; // Configure REF2
                command2Data[19] = (byte)button2Mode;

                data = await Encoder.EncodeCommand(0x10, command2Data, 32); //constant 0x10 means configure

                Btm.Write(BleDeviceData.UuidCommands.ToUUID(), data)
                    .Check(BleDeviceData.UuidCommands.ToUUID(),
                        (b) =>
                        {
                            return (b[0] == 0);
                        });


                // If either write or check fails, the error step is shown and neither ExecuteDone
                // nor the done step runs.
                try
                {
                    await Btm.Start();
                }
                catch (Exception ex)
                {
                    await ShowError(ex);
                    return;
                }
                finally { Btm = null; }
            }

            // The plant refresh completes before the done step is shown.
            await ExecuteDone();
            UpdateStep(UiStepDone);
        }

        private async Task ExecuteDone()
        {
            using (var platform = new Platform(this))
            using (platform.GetDatabase())
                await LanviVex.UpdatePlant(platform, Plant.Handle);
        }

        /// <summary>
        /// Logs the exception and switches to the error step synchronously, then returns a
        /// completed task so callers can await it like the other steps.
        /// </summary>
        private Task ShowError(Exception e)
        {
            Platform.Debug("( DEV) Exception occurred while configuring device: " + e);
            UpdateStep(UiStepError);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Passes the device tag and firmware version to DeviceInfo.IsFinderButton to test for the
        /// button-configuration feature; both are passed as null when Device is null.
        /// </summary>
        private bool Is1YxxWithButtonsConfigurationSupport()
        {
            return LantaTix.Common.DeviceInfo.IsFinderButton(Device?.Tag, LantaTix.Common.Device1YxxFeatures.ButtonsConfigurationSupport, Device?.FirmwareVersion);
        }

        /// <summary>
        /// Called by the mode-selection fragment whenever a radio button becomes checked; button
        /// numbers other than 1 and 2 are ignored.
        /// </summary>
        public void SetButtonConfiguration(int button, int mode)
        {
            switch (button)
            {
                case 1:
                    button1Mode = mode;
                    break;
                case 2:
                    button2Mode = mode;
                    break;
                default:
                    break;
            }
        }
    }
}
