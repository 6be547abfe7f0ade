/*
 * Drives a four-step Bluetooth LE setup wizard for a stored device, swapping fragments tagged
 * STEP1 to STEP4 in one container while a single Next button advances the flow. Step 1 captures
 * the name. Step 2 sends an association command with a new master key. When the device accepts it,
 * the handler re-enters itself for step 3, which replaces the slave keys with ten new ones and
 * reads back channel configuration. Only after that transaction succeeds are the name and plant
 * images saved. The encoder and btm fields carry state between steps, and any failure deletes the
 * keys and closes the activity.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using LantaTix.Common;
using LantaTix.Configurations;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Activity(
        Theme = "@style/LantaTix", 
        ScreenOrientation = ScreenOrientation.Portrait)]
    public class BleDeviceSetupActivity : BaseBleActivity
    {
        /// <summary>
        /// Name typed in step 1, held until the step 3 transaction succeeds and only then written
        /// to Device.
        /// </summary>
        string          deviceName;
        Button          next;
        /// <summary>
        /// Created in step 2 with a master key and reused in step 3 to encode every slave key;
        /// ShowError also checks it to decide whether keys must be deleted.
        /// </summary>
        BleDeviceEncoder encoder;
        /// <summary>
        /// The transaction in flight, or null between steps.
        /// </summary>
        BleTransactionManager btm;

        Toolbar         toolbar;

        public DeviceInfo DeviceInfo
        {
            get;
            private set;
        }

        public Device Device
        {
            get;
            private set;
        }

        public Key MasterKey
        {
            get;
            private set;
        }


        /// <summary>
        /// Data must be loaded before UpdateUI, which reads Device; STEP1 is already added by
        /// SetupUI, so it is filled in afterwards through its Update method.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.BleDeviceSetupActivity);
            SetupUI();
            await UpdateData();
            UpdateUI();

            AwakeDevices(Device, 10 * 1000);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    // btm is non-null only while a step 2 or step 3 transaction runs, so at other
                    // times a back press just closes the activity.
                    if (btm != null)
                    {
                        // Abort the current transaction
                        btm.Abort();
                    }
                    Finish();
                    return true;

                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        protected override void SetupUI()
        {
            base.SetupUI();
            toolbar         = FindViewById<Toolbar>(Resource.Id.Toolbar);
            next            = FindViewById<Button>(Resource.Id.Next);
            next.Click      += HandleNextClick;

            // HandleNextClick works out the current step only from which tagged fragment it can
            // find, so these tags must stay consistent with the lookups there.
            SupportFragmentManager.BeginTransaction().Add(Resource.Id.BleDeviceSetupActivityFragment, new BleDeviceSetup1Fragment(), "STEP1").Commit();

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
            Window.SetSoftInputMode(SoftInput.StateHidden);
        }

        void UpdateUI()
        {
            if (Device != null)
            {
                SupportActionBar.Title = Title = Device.Name;
                var step1 = SupportFragmentManager.FindFragmentByTag("STEP1") as BleDeviceSetup1Fragment;
                if (step1 != null)
                {
                    step1.Update(Device);
                }
            }
        }

        /// <summary>
        /// A missing DeviceId extra reads as 0 and is passed to LoadDevice as is; DeviceInfo is
        /// looked up from the device Tag and later selects the service UUID and the family
        /// branches.
        /// </summary>
        async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                Device          = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
                DeviceInfo      = LanviVex.GetDevice(platform, Device.Tag);
            }
        }

        /// <summary>
        /// Each tap runs the branch of whichever step fragment is present. The STEP1 and STEP2
        /// branches return after their work, the STEP3 branch is reached from HandleAssociateDone
        /// rather than from a tap, and STEP4 ends the wizard.
        /// </summary>
        private async void HandleNextClick(object sender, EventArgs e)
        {
            BleDeviceSetup1Fragment s1;
            if ((s1 = SupportFragmentManager.FindFragmentByTag("STEP1") as BleDeviceSetup1Fragment) != null)
            {
                // The name must be read here because the next lines replace the STEP1 fragment and
                // its text field.
                deviceName = s1.DeviceName;
                next.SetText(Resource.String.associateIHaveReadMyId);
                SupportFragmentManager.BeginTransaction().Replace(Resource.Id.BleDeviceSetupActivityFragment, new BleDeviceSetup2Fragment(), "STEP2").Commit();
                return;
            }

            var s2 = SupportFragmentManager.FindFragmentByTag("STEP2") as BleDeviceSetup2Fragment;
            if (s2 != null)
            {
                ShowBusy(Resource.String.associating);

                // The encoder's key becomes MasterKey only after the device accepts it in
                // HandleAssociateDone.
                encoder = await BleDeviceEncoder.CreateWithMasterKey(Device);

                // This should be the most convoluted way to generate the command buffer ever.
                var key = encoder.Key.Secret;
                // Command 0x50 carries the master key secret. HandleAssociateSent runs once the
                // write goes out, and the Check then requires the reply on the commands
                // characteristic to start with byte 0.
                var command     = await encoder.EncodeCommand((byte)0x50, key, 32);
                btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                        .OnConnect(() =>
                        {
                            ShowBusy(Resource.String.legacy_associating);
                        })
                        .Write(BleDeviceData.UuidCommands.ToUUID(), command, HandleAssociateSent, false)
                        .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0);
                try
                {
                    // Start throws if connecting, writing or the check fails; the catch then
                    // deletes the new keys through ShowError and closes the wizard.
                    await btm.Start();
                    HandleAssociateDone();
                }
                catch (Exception ex)
                {
                    await ShowError(ex);
                    Finish();
                }
                finally
                {
                    // Cleared on both outcomes so that Home no longer aborts a finished
                    // transaction.
                    btm = null;
                }
                return;
            }

            if (SupportFragmentManager.FindFragmentByTag("STEP3") is BleDeviceSetup3Fragment)
            {
                ShowBusy(Resource.String.associating);
                // Delay between writes to the device.
                await Task.Delay(2 * 1000);
                // Start a new transaction
                btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID())
                        .OnConnect(() =>
                        {
                            ShowBusy(Resource.String.legacy_associating);
                        });
                using (var db = Platform.GetDatabase(this))
                {
                    // Discard "previous" slave keys
                    await db.DeleteKeys(Device.Handle, Key.TypeSlave);

                    // Make room for 10 new keys
                    for (var i = 1 ; i <= 10 ; i++)
                    {
                        // Each new key is stored with Index i from 1 to 10, and the same i becomes
                        // the last byte of the payload sent for it.
                        var key = await db.CreateRandomKey(Device.Handle, Key.TypeSlave, k => { k.Index = i; });
                        // The payload is 19 bytes: the key secret at the start, bytes 0x10 and
                        // 0x11 zero, and byte 0x12 the index. For i = 3 the payload ends 00 00 03.
                        // The layout fits a secret of at most 16 bytes, because bytes from 0x10 on
                        // are written after the copy.
                        var buffer      = new byte[0x13];

                        Array.Copy(key.Secret, buffer, key.Secret.Length);
                        buffer[0x10]    = 0;
                        buffer[0x11]    = 0;
                        buffer[0x12]    = (byte)i;

                        // This uses the encoder from step 2, so this branch depends on step 2
                        // having run in the same activity instance; the 0x51 writes are only
                        // chained onto btm here and are run by Start below.
                        var command     = await encoder.EncodeCommand(0x51, buffer, 32);
                        btm
                            .Write(BleDeviceData.UuidCommands.ToUUID(), command)
                            .Check(BleDeviceData.UuidCommands.ToUUID(), b => b[0] == 0, null, b => b[0] == 0 || (b[0] == 0xFF && b.Length >= 20));
                    }
                }

                // Channel 1 is always read, and HandleChannelRead parses it into Device.
                btm
                    .Read(BleDeviceData.UuidChannel1.ToUUID(), (u, d) => HandleChannelRead(1, d));
                // Only 13xx devices other than tag 1321 have a second channel read.
                if (DeviceInfo.Is13xxFamily && Device.Tag != "1321")
                {
                    btm
                        .Read(BleDeviceData.UuidChannel2.ToUUID(), (u, d) => HandleChannelRead(2, d));
                }

                // Throws exception if it fails
                try
                {
                    await btm.Start();
                    Platform.Debug("(BLE SETUP) Initial configuration terminated, waiting for BLE to settle");
                    await Task.Delay(2 * 1000);

                    using (var platform = new Platform(this))
                    using (var db = platform.GetDatabase())
                    {
                        // We wait until everything is set to update the device name and the device name on channel 1
                        Device.Name = deviceName;
                        // Channel 1 takes the new name only for 15xx devices and tag 1321, while
                        // the device record itself always does.
                        if (DeviceInfo.Is15xxFamily || Device.Tag == "1321")
                        {
                            Device.SetDeviceChannelName(1, deviceName);
                        }
                        await db.UpdateDevice(Device);

                        // Regenerate the images
                        var plant = await db.LoadPlant(Intent.GetIntExtra(Parameters.PlantId, 0));
                        await LanviVex.UpdatePlant(platform, plant.Handle);
                    }
                    HandleConfigurationReady();
                }
                catch (Exception ex)
                {
                    await ShowError(ex);
                    Finish();
                }
                finally
                {
                    btm = null;
                }
            }

            // Reached on a tap while STEP4 is shown; it opens the device overview and closes this
            // wizard.
            if (SupportFragmentManager.FindFragmentByTag("STEP4") is BleDeviceSetup4Fragment)
            {
                HandleConfigurationDone();
                return;
            }
        }

        /// <summary>
        /// Routes raw channel data to the parser for the device family; a device in neither family
        /// leaves Device unchanged.
        /// </summary>
        void HandleChannelRead(int channel, byte[] data)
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
        /// Runs as soon as the association command is written, before the reply is checked. It
        /// disables Next and shows STEP3 so the user waits while the device confirms.
        /// </summary>
        void HandleAssociateSent(Java.Util.UUID uuid)
        {
            next.Enabled = false;
            next.SetText(Resource.String.waitingForMyId);
            HideBusy();
            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.BleDeviceSetupActivityFragment, new BleDeviceSetup3Fragment(), "STEP3").Commit();
        }

        /// <summary>
        /// Called only after the check passed. Next is hidden and the handler is called directly,
        /// so the STEP3 branch that HandleAssociateSent set up runs without a tap.
        /// </summary>
        void HandleAssociateDone()
        {
            MasterKey = encoder.Key;
            UXUtils.SetVisible(next, false);
            HandleNextClick(null, EventArgs.Empty);
        }

        /// <summary>
        /// Next comes back as the finish button. A 13S2 device with firmware 16 or later gets the
        /// fragment that shows the extra warning, so one with firmware 15 gets the plain fragment.
        /// </summary>
        void HandleConfigurationReady()
        {
            next.Enabled = true;
            next.SetText(Resource.String.finish);
            UXUtils.SetVisible(next, true);
            HideBusy();
            BleDeviceSetup4Fragment step4;
            if (Device.Tag == "13S2" && Device.FirmwareVersion >= 16)
            {
                step4 = new BleDeviceSetup413S2Fragment();
            }
            else
            {
                step4 = new BleDeviceSetup4Fragment();
            }
            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.BleDeviceSetupActivityFragment, step4, "STEP4").Commit();
        }

        /// <summary>
        /// Tags 1372, 1321, 1322 and 13S2 open the 13 overview, and tags 1571, 1521 and 1521LED
        /// open the 15 overview; the device id goes along as an extra.
        /// </summary>
        void HandleConfigurationDone()
        {
            Intent overview = null;
            switch (Device.Tag)
            {
                case "1372":
                case "1321":
                case "1322":
                case "13S2":
                    overview = new Intent(this, typeof(Ble13OverviewActivity));
                    break;
                case "1571":
                case "1521":
                case "1521LED":
                    overview = new Intent(this, typeof(Ble15OverviewActivity));
                    break;
            }
            overview.SetFlags(ActivityFlags.ClearTop);
            overview.PutExtra(Parameters.DeviceId, Device.Id);
            StartActivity(overview);
            Finish();
        }

        /// <summary>
        /// If an encoder was created, its master key and every slave key of the device are deleted
        /// before the message is shown; a failure before step 2 created an encoder deletes nothing.
        /// </summary>
        async Task ShowError(Exception e)
        {
            if (encoder != null)
            {
                Platform.Debug("(BLE SETUP) Exception occurred while configuring device: " + e);
                Platform.Debug("(BLE SETUP) Removing temporary master key and all slave keys");

                using (var db = Platform.GetDatabase(this))
                {
                    await db.DeleteKey(encoder.Key.Id);
                    await db.DeleteKeys(Device.Handle, Key.TypeSlave);
                }
            }

            // Calls the overload that takes a string resource id, not this Task-returning one, to
            // show the message.
            ShowError(Resource.String.bleConfiguringFailed, e);
        }
    }

    public class BleDeviceSetup1Fragment : AndroidX.Fragment.App.Fragment
    {
        TextView name;
        TextView start1;
        TextView start2;

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            var view    = inflater.Inflate(Resource.Layout.BleDeviceSetup1Fragment, container, false);
            name        = view.FindViewById<TextView>(Resource.Id.Name);
            start1      = view.FindViewById<TextView>(Resource.Id.BleDeviceSetup1FragmentMessage1);
            start2      = view.FindViewById<TextView>(Resource.Id.BleDeviceSetup1FragmentMessage2);
            return view;
        }

        public string DeviceName
        {
            get
            {
                // Returns the field's current text, including the user's edits.
                return name.Text;
            }
        }

        public void Update(LantaTix.Common.Device device)
        {
            name.Text   = device.Name;
            // The layout strings serve as format templates, and string.Format replaces any {0} in
            // them with the device name.
            start1.Text = string.Format(start1.Text, device.Name);
            start2.Text = string.Format(start2.Text, device.Name);
        }
    }

    public class BleDeviceSetup2Fragment : AndroidX.Fragment.App.Fragment
    {
        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.BleDeviceSetup2Fragment, container, false);
        }
    }

    public class BleDeviceSetup3Fragment : AndroidX.Fragment.App.Fragment
    {
        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.BleDeviceSetup3Fragment, container, false);
        }
    }

    public class BleDeviceSetup4Fragment : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// Protected so the 13S2 subclass can reach the same view.
        /// </summary>
        protected TextView percentage13S2warning;

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.BleDeviceSetup4Fragment, container, false);
            percentage13S2warning = view.FindViewById<TextView>(Resource.Id.BleDeviceSetup1FragmentPercentage13S2warning);
            // The warning is hidden by default, and the null check leaves a layout without the
            // view untouched.
            if (percentage13S2warning != null)
            {
                percentage13S2warning.Visibility = ViewStates.Gone;
            }

            return view;
        }
    }

    public class BleDeviceSetup413S2Fragment : BleDeviceSetup4Fragment
    {
        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            // Base inflation has already hidden the warning, so this override looks it up again
            // and makes it visible.
            var view = base.OnCreateView(inflater, container, savedInstanceState);
            percentage13S2warning = view.FindViewById<TextView>(Resource.Id.BleDeviceSetup1FragmentPercentage13S2warning);
            if (percentage13S2warning != null)
            {
                percentage13S2warning.Visibility = ViewStates.Visible;
            }

            return view;
        }
    }
}
