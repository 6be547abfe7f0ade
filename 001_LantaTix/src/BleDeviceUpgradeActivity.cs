/*
 * Runs the step-by-step firmware upgrade of one Bluetooth device. It scans for the address given
 * in the intent, fetches the newest firmware for it and shows either the version or a
 * forced-upgrade notice. It then writes the firmware in one BLE transaction and saves the new
 * version. The current step lives in uiStep, and UpdateStep changes it and swaps in the matching
 * fragment, passing device data as fragment arguments. Scan results, the Next and Back buttons and
 * the transaction callbacks all move the flow through UpdateStep, and ExecuteUpgrade ends it in
 * the done or error step.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Fragment.App;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class BleDeviceUpgradeActivity : BleDeviceStepperBase, DeviceListAdapter.IDeviceManager
    {
        /// <summary>
        /// Step numbers are not contiguous. HandleNext's default branch moves to uiStep + 1, which
        /// takes ButtonRelease (9) to SendUpdate (10).
        /// </summary>
        public const int UiStepStart = 1;
        public const int UiStepSearch = 2;
        public const int UiStepForcedUpgrade = 3;
        public const int UiStepShowVersion = 4;
        public const int UiStepButtonPress = 6;
        public const int UiStepBind = 7;
        public const int UiStepConfigure = 8;
        public const int UiStepButtonRelease = 9;
        public const int UiStepSendUpdate = 10;
        public const int UiStepDone = 20;
        public const int UiStepError = 30;

        /// <summary>
        /// Starts at UiStepStart so the first UpdateUI call moves on to the search step.
        /// </summary>
        private int uiStep = UiStepStart;

        /// <summary>
        /// First scan result that matches DeviceAddress; once it is set, later adverts no longer
        /// start a firmware download.
        /// </summary>
        private ScanDevice scanDevice;
        /// <summary>
        /// Stays null until the download succeeds; while it is null, Next on the version or forced
        /// step jumps to the done step.
        /// </summary>
        private byte[] firmwareData;
        /// <summary>
        /// Offered version, 0 until the server check succeeds. It is set before the download, so it
        /// can be nonzero while firmwareData is still null.
        /// </summary>
        private int firmwareVersion;
        /// <summary>
        /// Byte 3 of the latest firmware check reply, handed to the error fragment as ErrorCode.
        /// </summary>
        private int errorCode;

        /// <summary>
        /// Read from the intent. It chooses the forced path (new master key, unlock command, button
        /// steps) over the plain version step.
        /// </summary>
        public bool IsForcedUpgrade { get; private set; }
        /// <summary>
        /// Address from the intent; scan results must match it before they are used.
        /// </summary>
        public string DeviceAddress { get; private set; }

        /// <summary>
        /// True only when firmware was offered and the offered version is higher than the one
        /// the device reports; this decides whether the version step may be skipped.
        /// </summary>
        private bool isUpgrade => firmwareVersion > 0 &&
          firmwareVersion > Device?.FirmwareVersion;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetupData();
        }

        private void SetupData()
        {
            IsForcedUpgrade = Intent.GetBooleanExtra(Parameters.DeviceIsForcedUpgrade, false);

            // A device tag of 1YP2 sets the base stepper's AdvertiseNonConnectable flag; no other
            // tag changes it here.
            if (Intent.GetStringExtra(Parameters.DeviceTag) == "1YP2")
            {
                AdvertiseNonConnectable = true;
            }
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            // Keeps the screen on while this window is shown, including the transfer that
            // ExecuteUpgrade allows up to 900 seconds.
            Window.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
        }

        protected override async Task UpdateData()
        {
            var nextStep = 0;

            // Base data and the device address are loaded only on the first call, while Plant is
            // still null.
            if (Plant == null)
            {
                await base.UpdateData();

                DeviceAddress = Intent.GetStringExtra(Parameters.DeviceAddress);
            }

            if (nextStep > 0)
            {
                UpdateStep(nextStep);
            }
        }

        protected override void UpdateUI()
        {
            // The toolbar title is set only once DeviceInfo is known.
            if (DeviceInfo != null)
            {
                using (new Platform(this))
                {
                    Toolbar.Title = Resources.GetString(Resource.String.device_upgrade_title);
                }
            }

            // Only the first UI update leaves the start step for the search step; later updates
            // keep the current step.
            if (uiStep == UiStepStart)
            {
                UpdateStep(UiStepSearch);
            }
        }

        private void UpdateStep(int nextStep)
        {
            // When the UI can't be updated, the whole call is dropped, so uiStep stays unchanged
            // too.
            if (!CanUpdateUI)
                return;

            uiStep = nextStep;

            AndroidX.Fragment.App.Fragment fragment = null;
            string tag = null;

            switch (uiStep)
            {
                case UiStepSearch:
                    fragment = new BleDeviceUpgradeSearchFragment();
                    ShowProgress();
                    HideBack();
                    break;
                case UiStepButtonPress:
                    fragment = new BleDeviceUpgradeButtonPressFragment();
                    ShowProgress();
                    break;
                case UiStepBind:
                    fragment = new BleDeviceUpgradeBindFragment();
                    ShowProgress();
                    HideBack();
                    break;
                case UiStepConfigure:
                    fragment = new BleDeviceUpgradeConfigureFragment();
                    ShowProgress();
                    HideBack();
                    break;
                case UiStepButtonRelease:
                    fragment = new BleDeviceUpgradeButtonReleaseFragment();
                    ShowProgress();
                    ShowBack(true);
                    break;
                case UiStepSendUpdate:
                    fragment = new BleDeviceUpgradeProgressFragment();
                    tag = "PROGRESS";
                    HideBack();
                    break;
                case UiStepForcedUpgrade:
                    fragment = new BleDeviceUpgradeForcedUpgradeFragment();
                    ShowNext(isDisabled: false);
                    HideBack();
                    break;
                case UiStepShowVersion:
                    fragment = new BleDeviceUpgradeShowVersionFragment();
                    ShowNext(isDisabled: false);
                    // Without a higher offered version, the back button becomes Skip, which
                    // HandleBack turns into Finish. With one, back is hidden and the user can only
                    // continue with Next.
                    if (!isUpgrade)
                    {
                        ShowBack(text: Resource.String.action_skip);
                    }
                    else
                    {
                        HideBack();
                    }
                    break;
                case UiStepDone:
                    fragment = new BleDeviceUpgradeDoneFragment();
                    (fragment as BleDeviceUpgradeDoneFragment).Update(Device, firmwareVersion);
                    ShowNext(isDisabled: false);
                    HideBack();
                    break;
                case UiStepError:
                    fragment = new BleDeviceUpgradeErrorFragment();
                    ShowNext(isDisabled: false);
                    HideBack();
                    break;
            }

            if (fragment != null)
            {
                // Every step fragment gets the same arguments, and each reads only what it shows.
                // A missing DeviceInfo gives an empty tag and a null name, and a missing Device
                // gives version 0.
                fragment.Arguments = fragment.Arguments ?? new Bundle();
                fragment.Arguments.PutString(Parameters.DeviceTag, DeviceInfo?.Tag ?? "");
                fragment.Arguments.PutString(Parameters.DeviceName, DeviceInfo?.Name);
                fragment.Arguments.PutInt(Parameters.DeviceFirmwareVersion, Device?.FirmwareVersion ?? 0);
                fragment.Arguments.PutInt(Parameters.UpdateFirmwareVersion, firmwareVersion);
                fragment.Arguments.PutInt(Parameters.ErrorCode, errorCode);

                // The tag is STEP- plus the step number, or STEP-PROGRESS for the send step, so
                // ExecuteUpgrade's progress handler can find that fragment by name.
                SupportFragmentManager.BeginTransaction()
                  .Replace(Resource.Id.stepContainer, fragment, "STEP-" + (tag ?? uiStep.ToString()))
                  .Commit();
            }
        }

        protected override void HandleScanResult(object sender, ScanResultEventArgs args)
        {
            // Once DeviceInfo is known, adverts from other device tags are dropped before the
            // address check.
            if (DeviceInfo != null && args.Device.Device.Tag != DeviceInfo.Tag)
                return;

            if (args.Device.Device?.Address == DeviceAddress)
            {
                // Button states at positions 1 and 2 are decoded from the advert data; only the
                // button-press step uses them.
                var state1 = BleDeviceSupport.GetDeviceButtonStatus(args.Device.Device.Tag, args.Device.Device.Data, 1);
                var state2 = BleDeviceSupport.GetDeviceButtonStatus(args.Device.Device.Tag, args.Device.Device.Data, 2);

                // Only the first advert seen in the search step with a firmware version of 0 or
                // more is taken. Setting scanDevice stops later adverts from starting a second
                // download.
                if (uiStep == UiStepSearch && scanDevice == null && args.Device.Device.FirmwareVersion >= 0)
                {
                    Device = args.Device.Device;
                    scanDevice = args.Device;

                    // The check and download run off the UI thread, and the step change is posted
                    // back with RunOnUiThread. The chosen step depends on firmwareData, not on the
                    // task's result.
                    Task.Run(() =>
                    {
                        return DownloadFirmware();
                    }).ContinueWith((success) =>
                    {
                        // With firmware, a forced upgrade shows the forced notice. Without it,
                        // both paths show the version step, whose Next then leads to done.
                        if (firmwareData != null)
                        {
                            RunOnUiThread(() =>
                            {
                                UpdateStep(IsForcedUpgrade ? UiStepForcedUpgrade : UiStepShowVersion);
                            });
                        }
                        else
                        {
                            RunOnUiThread(() =>
                            {
                                UpdateStep(UiStepShowVersion);
                            });
                        }
                    });
                }

                // In the button-press step, a magnet status on either button starts the upgrade.
                // When the UI can update, the step changes before ExecuteUpgrade starts, so later
                // adverts no longer match this branch.
                if (uiStep == UiStepButtonPress)
                {
                    if (state1 == DeviceStatus.Magnet || state2 == DeviceStatus.Magnet)
                    {
                        if (IsForcedUpgrade)
                        {
                            UpdateStep(UiStepConfigure);
                        }
                        else
                        {
                            UpdateStep(UiStepSendUpdate);
                        }

                        ExecuteUpgrade();
                    }
                }                
            }
        }

        protected override void HandleNext(object sender, EventArgs e)
        {
            switch (uiStep)
            {
                case UiStepForcedUpgrade:
                    // Without downloaded firmware, the forced notice skips straight to the done
                    // step.
                    if (firmwareData == null)
                    {
                        goto case UiStepDone;
                    }

                    UpdateStep(UiStepButtonPress);
                    break;
                case UiStepShowVersion:
                    if (firmwareData == null)
                    {
                        goto case UiStepDone;
                    }

                    // The send step is committed before the upgrade starts, so the progress
                    // handler can find its STEP-PROGRESS fragment.
                    UpdateStep(UiStepSendUpdate);
                    ExecuteUpgrade();
                    break;
                case UiStepDone:
                    var data = new Intent();
                    // The caller gets the device's address and tag back with Result.Ok.
                    data.PutExtra(Parameters.DeviceAddress, Device.Address);
                    data.PutExtra(Parameters.DeviceTag, Device.Tag);
                    SetResult(Result.Ok, data);

                    Finish();
                    break;
                case UiStepError:
                    // From the error step, Next returns to the step that offers the upgrade, so it
                    // can be tried again.
                    UpdateStep(IsForcedUpgrade ? UiStepForcedUpgrade : UiStepShowVersion);
                    break;
                default:
                    UpdateStep(uiStep + 1);
                    break;
            }
        }

        protected override void HandleBack(object sender, EventArgs e)
        {
            switch (uiStep)
            {
                case UiStepShowVersion:
                    // Back finishes only when no higher version is offered; otherwise back is
                    // hidden at this step and nothing happens.
                    if (!isUpgrade)
                    {
                        Finish();
                    }
                    break;
                case UiStepButtonPress:
                    // Back from the button-press step returns to the forced notice.
                    UpdateStep(UiStepForcedUpgrade);
                    break;
            }
        }

        /// <summary>
        /// Saves the device, builds the firmware commands and runs one BLE transaction. For a
        /// forced upgrade the transaction unlocks first; it then writes the header and streams the
        /// firmware. It waits up to 900 seconds. On success it stores the new version and syncs the
        /// plant, then shows the done or error step.
        /// </summary>
        private async void ExecuteUpgrade()
        {
            var showError = false;
            BleDeviceUpgradeProgressFragment progress = null;

            Common.Device existing;
            Key existingKey;
            using (var db = Platform.GetDatabase(this))
            {
                // The device is looked up by plant and address. A missing one is created; a known
                // one gets the advert's data and a fresh LastSave.
                existing = await db.LoadDeviceByAddress(Plant.Handle, Device.Address);

                if (existing == null)
                {
                    existing = await db.CreateDevice(Device, Plant.Handle, isTransient: false);
                }
                else
                {
                    existing.Data = Device.Data;
                    existing.LastSave = DateTime.UtcNow;

                    await db.UpdateDevice(existing);
                }

                existingKey = existing.Handle == null ? null :
                  await db.LoadKeyByDevice(existing.Handle, Key.TypeMaster);
            }

            // A forced upgrade creates a new master key. Otherwise the stored master key is used,
            // which is null when the device has no handle or no key.
            var encoder = IsForcedUpgrade ?
              BleDeviceEncoder.CreateWithNewMasterKey(existing) :
              BleDeviceEncoder.CreateWithKey(existing, existingKey);
            // The length sent in the header is rounded up to a multiple of 16: 1000 bytes gives
            // (62 + 1) * 16 = 1008. The streamed data itself is not padded here.
            var length = firmwareData.Length;
            if (length % 16 != 0)
            {
                length = (length / 16 + 1) * 16;
            }
            // The last three bytes are the length as a 24-bit big-endian number. 1008 gives 0, 3,
            // 240. The byte casts keep each quotient's low byte, so 70000 gives 1, 17, 112.
            var writeCommand = await encoder.EncodeFirmwareUpdate(
              new byte[] { 1, 0x00, 0x00,
                (byte)(length / 256 / 256), (byte)(length / 256), (byte)(length % 256)
              }, 4);
            // A 32-bit checksum of the unpadded firmware is written big-endian at offset 14 of the
            // encoded command.
            BitUtils.PutUInt32Big(BitUtils.Checksum32(firmwareData), writeCommand, 14);

            // Delays depend on the device tag, in the tuple order command, connection, write,
            // stream write.
            var delays = BleDeviceSupport.GetDeviceDelays(DeviceInfo.Tag);
            var commandDelay = delays.Item1;
            var connectionDelay = delays.Item2;
            var writeDelay = delays.Item3;
            var streamWriteDelay = delays.Item4;

            Btm = new BleTransactionManager(this, Device,
              BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID()).UseFastConnection(
                connectionDelay, commandDelay);

            if (IsForcedUpgrade)
            {
                // The unlock command is queued before the firmware writes. Its write callback
                // shows the button-release step, and a reply on the command characteristic
                // starting with 0x00 leads to the send step.
                var writeUnlockCommand = await encoder.EncodeCommand(
                  80, encoder.Key.Secret, 32);
                Btm.Write(BleDeviceData.UuidCommands.ToUUID(), writeUnlockCommand,
                    uuid =>
                    {
                        UpdateStep(UiStepButtonRelease);
                    }, false, writeDelay)
                    .Check(BleDeviceData.UuidCommands.ToUUID(),
                        data => data[0] == 0x00)
                    .Callback(() =>
                    {
                        UpdateStep(UiStepSendUpdate);
                    });
            }

            Btm.Write(BleDeviceData.UuidFirmwareWrite.ToUUID(), writeCommand)
              .Check(BleDeviceData.UuidFirmwareCheck.ToUUID(), data =>
              {
                  // Header check: byte 3 of a 4-byte reply is kept in errorCode, and only 0xFE
                  // passes. The last predicate takes only 4-byte replies that start with 0x01 and
                  // end in 1 to 7 or 0xFE.
                  if (data.Length != 4)
                      return false;

                  errorCode = data[3];

                  return data[3] == 0xFE;
              }, null,
                data =>
                {
                    return data.Length == 4 && data[0] == 0x01 &&
                      ((data[3] >= 0x01 && data[3] <= 0x07) || data[3] == 0xFE);
                })
              .WriteStream(BleDeviceData.UuidFirmwareWrite.ToUUID(), firmwareData,
                    writeDelay: streamWriteDelay)
              .Check(BleDeviceData.UuidFirmwareCheck.ToUUID(), data =>
              {
                  // Stream check: the same rules apply, except that the first byte must be 0x02
                  // and only 0xFF passes.
                  if (data.Length != 4)
                      return false;

                  errorCode = data[3];

                  return data[3] == 0xFF;
              }, null, data =>
              {
                  return data.Length == 4 && data[0] == 0x02 &&
                    ((data[3] >= 0x01 && data[3] <= 0x07) || data[3] == 0xFF);
              });
            // The progress fragment is found by its tag on first use and cached. Only stream
            // writes update it, as an integer percentage: 512 of 2048 gives 25.
            Btm.Progress += (s, e) =>
            {
                if (progress == null)
                {
                    progress = SupportFragmentManager.FindFragmentByTag(
                      "STEP-PROGRESS") as BleDeviceUpgradeProgressFragment;
                }

                if (e.IsStreamWrite && progress != null)
                {
                    progress.UpdateProgress(e.Progress * 100 / e.Total);
                }
            };
            try
            {
                var r = Btm.Start();
                // If the 900 seconds run out, or the transaction ends failed or cancelled, the
                // transaction is aborted and the flow ends in the error step.
                var sleepTask = Task.Delay(TimeSpan.FromSeconds(900));
                var finishedTask = await Task.WhenAny(r, sleepTask);
                if (finishedTask == sleepTask || !finishedTask.IsCompletedSuccessfully)
                {
                    Btm.Abort();

                    showError = true;
                }
            }
            catch
            {
                // An exception from starting or awaiting the transaction becomes the error step
                // and is not rethrown.
                showError = true;
            }
            finally
            {
                // The transaction manager is cleared on every outcome.
                Btm = null;
            }

            // The old master key is deleted only after a successful forced upgrade, the case in
            // which a new master key was created.
            if (existingKey != null && IsForcedUpgrade && !showError)
            {
                using (var db = Platform.GetDatabase(this))
                {
                    await db.DeleteKey(existingKey.Id);
                }
            }

            if (!showError)
            {
                existing.FirmwareVersion = firmwareVersion;
                existing.LastSave = DateTime.UtcNow;

                // For the 1Yxx family, byte 15 of 16-byte device data is set to the low byte of
                // the new version.
                if (DeviceInfo.Is1YxxFamily && existing.Data.Length == 16)
                {
                    existing.Data[15] = (byte)firmwareVersion;
                }

                using (var db = Platform.GetDatabase(this))
                {
                    await db.UpdateDevice(existing);
                    // After the device is saved, its plant is marked for sync and then updated
                    // through LanviVex.
                    await db.MarkPlantForSync(existing.PlantHandle);

                    await LanviVex.UpdatePlant(new Platform(this), existing.PlantHandle);
                }
            }

            // The error step shows the errorCode last recorded by the checks.
            UpdateStep(showError ? UiStepError : UiStepDone);
        }

        private async Task ShowError(Exception e)
        {
            if (Encoder != null)
            {
                Platform.Debug("(DEVICE INIT) Exception occurred while configuring device: " + e);
                Platform.Debug("(DEVICE INIT) Removing temporary master key and all slave keys");

                using (var db = Platform.GetDatabase(this))
                {
                    await db.DeleteKey(Encoder.Key.Id);
                    await db.DeleteDevice(Device.Id);
                }
            }

            UpdateStep(UiStepError);
        }

        /// <summary>
        /// Asks the server for an update, given the device's tag, handle and version, then
        /// downloads it. It returns true only when both calls succeed, and a null check response
        /// returns false.
        /// </summary>
        private async Task<bool> DownloadFirmware()
        {
            using (var platform = new Platform(this))
            {
                var response = await LanviVex.CheckFirmwareUpdate(platform, Device.Tag, Device.Handle, Device.FirmwareVersion);
                if (response != null && response.IsSuccess)
                {
                    firmwareVersion = response.Data.VersionNumber;
                    var downloadResponse = await LanviVex.DownloadFirmwareUpdate(response.Data.DownloadUrl);
                    if (downloadResponse.IsSuccess)
                    {
                        firmwareData = downloadResponse.Data;

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A list click replaces Device and looks up DeviceInfo by the device's tag.
        /// </summary>
        void DeviceListAdapter.IDeviceManager.DeviceClick(IDisplayDevice item)
        {
            using (var platform = new Platform(this))
            {
                Device = item.Device;
                DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
            }
        }

        void DeviceListAdapter.IDeviceManager.DeviceDelete(IDisplayDevice item)
        {
        }
    }
}
