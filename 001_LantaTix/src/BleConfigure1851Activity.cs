/*
 * Drives configuration of one BLE device through a bound BleService. The service connection
 * connects to the address from the launching intent. GATT broadcasts from the service then feed
 * Step, a state machine that reads three trim values, enables three notifications and then idles
 * in STATE_RUN. Changes from the hosted BleConfigure1851Fragment arrive through the Send methods.
 * Each records its value, sets a bit in writeMask and calls Step, which writes one pending
 * characteristic per acknowledged write. When CheckNeedsPin asks for a PIN, the dialog's PIN is
 * written and read back before queued writes continue, and results reach the fragment on the UI
 * thread.
 */
using System;

using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;

using LantaTix.Common;

namespace LantaTix
{
    [Activity(
        ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait,
        Theme = "@style/LantaTix")]
    public class BleConfigure1851Activity : AppCompatActivity, AskPinDialogFragment.ISetPin, IBle1851Manager
    {
        /// <summary>
        /// Step states: the INIT states run in order once after service discovery and STATE_RUN is
        /// idle. STATE_WRITE waits for a write acknowledgement, the three PIN states write the PIN,
        /// wait for its acknowledgement and read it back, and STATE_NEED_PIN parks everything while
        /// the PIN dialog is open.
        /// </summary>
        const int STATE_NEED_PIN = 1;
        const int STATE_INIT_LUX = 2;
        const int STATE_INIT_SENSI = 3;
        const int STATE_INIT_TEMPO = 4;
        const int STATE_INIT_CREPU = 5;
        const int STATE_INIT_PIRO = 6;
        const int STATE_INIT_RELE = 7;
        const int STATE_RUN = 8;
        const int STATE_WRITE = 9;
        const int STATE_WRITE_PIN = 10;
        const int STATE_WRITE_PIN_WAIT = 11;
        const int STATE_CHECK_PIN = 12;

        /// <summary>
        /// Bits of writeMask, one per value waiting to be written; they are distinct powers of two
        /// so several can be pending at once, e.g. lux and name together give 1 | 8 = 9.
        /// </summary>
        const int WRITE_LUX = 1;
        const int WRITE_SENSI = 2;
        const int WRITE_TEMPO = 4;
        const int WRITE_NAME = 8;
        const int WRITE_PIN = 16;

        /// <summary>
        /// Binder callbacks: once bound, the service is stored on the activity and asked to connect
        /// to deviceAddress; GATT progress then arrives as broadcasts handled by
        /// BleConfigureServiceReceiver.
        /// </summary>
        class BleConfigureServiceConnection : Java.Lang.Object, IServiceConnection
        {
            readonly BleConfigure1851Activity activity;
            public BleConfigureServiceConnection(BleConfigure1851Activity activity)
            {
                this.activity = activity;
            }

            public void OnServiceConnected(ComponentName name, IBinder binder)
            {
                // Only a BleServiceBinder yields the service; any other binder leaves service
                // null, and Step needs it non-null.
                if (binder is BleServiceBinder serviceBinder)
                {
                    activity.service = serviceBinder.GetService();
                    activity.service.Connect(activity.deviceAddress);
                }
            }

            public void OnServiceDisconnected(ComponentName name)
            {
                // Closing and forgetting the service stops OnResume from calling Connect through a
                // lost binding.
                if (activity.service != null)
                {
                    activity.service.Close();
                    activity.service = null;
                }
            }
        }

        /// <summary>
        /// Turns BleService broadcasts into Step calls and fragment updates; it is registered only
        /// between OnResume and OnPause.
        /// </summary>
        class BleConfigureServiceReceiver : BroadcastReceiver
        {
            readonly BleConfigure1851Activity activity;

            public BleConfigureServiceReceiver(BleConfigure1851Activity activity)
            {
                this.activity = activity;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                string action = intent.Action;
                // A missing status extra reads as Failure, so a data or write event without a
                // status is handled as failed.
                var status = (GattStatus)intent.GetIntExtra(Parameters.Status, (int)GattStatus.Failure);
                // Null when the broadcast carries no UUID; Step then receives a null uuid.
                var uuid = (Java.Util.UUID)intent.GetSerializableExtra(Parameters.Uuid);

                if (action == BleService.ActionGattConnected)
                {
                    activity.WithBleConfigure1851FragmentOnUiThread(f =>
                    {
                        activity.deviceName = intent.GetStringExtra(Parameters.DeviceName);
                        // GetIsLockedFromName also returns the name to display, and the set-PIN
                        // button is offered only for a device it does not report as locked.
                        f.SetConnected(activity.deviceAddress, !ScanDevice.GetIsLockedFromName(activity.deviceName, out var name));
                        f.SetName(name);
                    });
                }
                else if (action == BleService.ActionGattDisconnected)
                {
                    activity.WithBleConfigure1851FragmentOnUiThread(f => { f.SetConnected(null, false); });
                    // A dropped connection ends the screen rather than reconnecting.
                    activity.Finish();
                }
                else if (action == BleService.ActionGattServicesDiscovered)
                {
                    // Service discovery starts the INIT chain, which begins with the lux read.
                    activity.Step(null, null, false);
                }
                else if (action == BleService.ActionDataAvaiable)
                {
                    if (status == GattStatus.Success)
                    {
                        // A failed read does not call Step, so it neither advances a state nor
                        // updates the display.
                        activity.Step(uuid, intent.GetByteArrayExtra(Parameters.Data), false);
                    }
                }
                else if (action == BleService.ActionDataWritten)
                {
                    // A failed write still calls Step with isWrite true but no uuid, so
                    // STATE_WRITE and STATE_WRITE_PIN_WAIT move on without showing the PIN-write
                    // message.
                    if (status == GattStatus.Success)
                    {
                        activity.Step(uuid, null, true);
                    }
                    else
                    {
                        activity.Step(null, null, true);
                    }
                }
            }
        }

        /// <summary>
        /// Null until OnServiceConnected and again after OnServiceDisconnected.
        /// </summary>
        BleService service;
        BleConfigure1851Activity.BleConfigureServiceConnection serviceConnection;
        BleConfigure1851Activity.BleConfigureServiceReceiver serviceReceiver;
        /// <summary>
        /// Pending writes as WRITE_* bits; Step clears one bit per write it sends.
        /// </summary>
        int writeMask;
        /// <summary>
        /// Starts at STATE_INIT_LUX so the first Step after service discovery reads lux.
        /// </summary>
        int state = STATE_INIT_LUX;
        /// <summary>
        /// luxValue and tempoValue hold device units, already divided by their factor; sensiValue
        /// is sent unscaled.
        /// </summary>
        int luxValue;
        int sensiValue;
        int tempoValue;
        string deviceAddress;
        string deviceName;
        /// <summary>
        /// Text of the last PIN passed to SendPin, used in the message after a PIN write is
        /// acknowledged.
        /// </summary>
        string pinString;
        /// <summary>
        /// name is a zero-padded buffer of NameLength bytes built by SendName; pin is null when
        /// none was passed in or the device read-back rejected it.
        /// </summary>
        byte[] name;
        byte[] pin;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.BleConfigure1851Layout);
            Title = Resources.GetString(Resource.String.BleConfigureDevice);

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar((AppCompatActivity)this, toolbar, Resource.String.BleConfigureDevice);

            if (Intent != null)
            {
                deviceAddress = Intent.GetStringExtra(Parameters.DeviceAddress);
                // A PIN passed in by the caller lets CheckNeedsPin skip the dialog.
                pin = Intent.GetByteArrayExtra(Parameters.DevicePin);
            }

            // The fragment must exist under its TAG, because every UI update looks it up by that
            // tag.
            SetupUI();

            serviceReceiver = new BleConfigureServiceReceiver(this);
            serviceConnection = new BleConfigureServiceConnection(this);

            // AutoCreate starts BleService if needed; the actual connect happens in
            // OnServiceConnected.
            BindService(new Intent(this, typeof(BleService)), serviceConnection, Bind.AutoCreate);
        }

        protected override void OnPause()
        {
            base.OnPause();

            // Paired with the registration in OnResume; broadcasts sent while paused are not
            // received.
            UnregisterReceiver(serviceReceiver);
        }

        protected override void OnResume()
        {
            base.OnResume();

            RegisterReceiver(serviceReceiver, BleService.MakeIntentFilter());

            // On the first resume the binding has not called back yet, so service is null and
            // OnServiceConnected connects instead; later resumes reconnect the already bound
            // service.
            if (service != null)
                service.Connect(deviceAddress);
        }

        protected override void OnStop()
        {
            base.OnStop();

            // Unbinding and finishing on stop means the screen does not survive going to the
            // background; it has to be launched again to reconfigure.
            UnbindService(serviceConnection);

            Finish();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The toolbar's up button closes the screen.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Advances the configuration state machine by one event in three stages. The switch acts
        /// on the current state: it issues the next INIT read or notification, waits for an
        /// acknowledgement, or writes and re-reads the PIN. Any received bytes are then shown or
        /// checked. Finally, if the state is STATE_RUN and writeMask is non-zero, one pending
        /// characteristic is written and the state becomes STATE_WRITE. Calls come from the
        /// receiver, the Send methods and the PIN dialog, and service must already be bound.
        /// </summary>
        public void Step(Java.Util.UUID uuid, byte[] data, bool isWrite)
        {
            BluetoothGattCharacteristic charact = null;
            // Every characteristic is looked up in this one GATT service.
            BluetoothGattService gservice = service.GetSupportedGattService(Configurations.Device1851Data.UuidDevice.ToUUID());

            switch (state)
            {
                // Each INIT case issues one request and moves on. The reply comes in as a new Step
                // call: for example the lux read result issues the sensi read here, while the data
                // block below displays lux.
                case STATE_INIT_LUX:
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidTrimLux.ToUUID());
                    service.ReadCharacteristic(charact);
                    state = STATE_INIT_SENSI;
                    break;
                case STATE_INIT_SENSI:
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidTrimSensi.ToUUID());
                    service.ReadCharacteristic(charact);
                    state = STATE_INIT_TEMPO;
                    break;
                case STATE_INIT_TEMPO:
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidTrimTempo.ToUUID());
                    service.ReadCharacteristic(charact);
                    state = STATE_INIT_CREPU;
                    break;
                // From here the INIT states enable notifications instead of reading; the next Step
                // call, whatever event causes it, moves to the following one.
                case STATE_INIT_CREPU:
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidValCrepu.ToUUID());
                    service.SetCharacteristicNotification(charact, true);
                    state = STATE_INIT_PIRO;
                    break;
                case STATE_INIT_PIRO:
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidValPiro.ToUUID());
                    service.SetCharacteristicNotification(charact, true);
                    state = STATE_INIT_RELE;
                    break;
                case STATE_INIT_RELE:
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidValRele.ToUUID());
                    service.SetCharacteristicNotification(charact, true);
                    // After rele the chain is complete, and writes queued by the Send methods can
                    // go out.
                    state = STATE_RUN;
                    break;
                // While a write is in flight, reads and notifications pass through without
                // changing state. Only a write acknowledgement, successful or not, returns to
                // STATE_RUN, which lets the block at the end send the next pending write within
                // this same call.
                case STATE_WRITE:
                    if (isWrite)
                    {
                        // An acknowledged PIN write queued by SendPin shows a message: an empty
                        // pinString picks one string, otherwise the PIN text is formatted into the
                        // other.
                        if (uuid != null && Configurations.Device1851Data.UuidPin.MatchesUUID(uuid))
                        {
                            string message = string.IsNullOrEmpty(pinString) ? Resources.GetString(Resource.String.BleConfigureWrongnameAndPin) : string.Format(Resources.GetString(Resource.String.BleConfigureDeviceCanceled), pinString);
                            Toast.MakeText(this, message, ToastLength.Long).Show();
                        }
                        state = STATE_RUN;
                    }
                    break;
                // Entered from the PIN dialog's SetPin: writes the entered PIN, and on its
                // acknowledgement reads the PIN characteristic back for checking.
                case STATE_WRITE_PIN:
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidPin.ToUUID());
                    charact.SetValue(pin);
                    service.WriteCharacteristic(charact);
                    state = STATE_WRITE_PIN_WAIT;
                    break;
                case STATE_WRITE_PIN_WAIT:
                    // Any write acknowledgement, including a failed one, triggers the read-back.
                    if (isWrite)
                    {
                        charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidPin.ToUUID());
                        service.ReadCharacteristic(charact);
                        state = STATE_CHECK_PIN;
                    }
                    break;
            }

            if (data != null)
            {
                var value = 0;

                // Only single-byte values are displayed; the byte is taken as unsigned, so 0xC8
                // gives 200, shown for lux as 200 * LuxFactor.
                if (data.Length == 1)
                {
                    value = data[0] & 0xff;

                    if (Configurations.Device1851Data.UuidTrimLux.MatchesUUID(uuid))
                        WithBleConfigure1851FragmentOnUiThread(f => { f.SetLux(value * Configurations.Device1851Data.LuxFactor); });
                    else if (Configurations.Device1851Data.UuidTrimSensi.MatchesUUID(uuid))
                        WithBleConfigure1851FragmentOnUiThread(f => { f.SetSensi(value); });
                    else if (Configurations.Device1851Data.UuidTrimTempo.MatchesUUID(uuid))
                        WithBleConfigure1851FragmentOnUiThread(f => { f.SetTempo(value * Configurations.Device1851Data.TempoFactor); });
                    else if (Configurations.Device1851Data.UuidValRele.MatchesUUID(uuid))
                        WithBleConfigure1851FragmentOnUiThread(f => { f.SetRele(value); });
                    else if (Configurations.Device1851Data.UuidValCrepu.MatchesUUID(uuid))
                        WithBleConfigure1851FragmentOnUiThread(f => { f.SetCrepu(value * Configurations.Device1851Data.CrepuFactor); });
                }

                // The PIN read-back is checked only in STATE_CHECK_PIN. If its first four bytes
                // are zero the PinOK message is shown; otherwise pin is cleared and the wrong-PIN
                // message is shown.
                if (data.Length >= 4 && Configurations.Device1851Data.UuidPin.MatchesUUID(uuid) && state == STATE_CHECK_PIN)
                {
                    if (data[0] == 0 && data[1] == 0 && data[2] == 0 && data[3] == 0)
                    {
                        Toast.MakeText(this, Resources.GetString(Resource.String.BleConfigurePinOK), ToastLength.Long).Show();
                    }
                    else
                    {
                        pin = null;
                        Toast.MakeText(this, Resources.GetString(Resource.String.BleConfigureWrongPin), ToastLength.Long).Show();
                    }
                    // Back in STATE_RUN, the block below sends the change that led to the PIN
                    // dialog, which is still in writeMask.
                    state = STATE_RUN;
                }
            }

            if (writeMask != 0 && state == STATE_RUN)
            {
                // Bits are served in a fixed order, lux, sensi, tempo, name, pin, one per call;
                // e.g. writeMask 9 sends lux now, leaving 8, and the name after lux is
                // acknowledged.
                if ((writeMask & WRITE_LUX) != 0)
                {
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidTrimLux.ToUUID());
                    // The cast keeps the low 8 bits of the stored device value.
                    charact.SetValue(new byte[] { (byte)luxValue });
                    writeMask &= ~WRITE_LUX;
                }
                else if ((writeMask & WRITE_SENSI) != 0)
                {
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidTrimSensi.ToUUID());
                    charact.SetValue(new byte[] { (byte) sensiValue });
                    writeMask &= ~WRITE_SENSI;
                }
                else if ((writeMask & WRITE_TEMPO) != 0)
                {
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidTrimTempo.ToUUID());
                    charact.SetValue(new byte[] { (byte)tempoValue });
                    writeMask &= ~WRITE_TEMPO;
                }
                else if ((writeMask & WRITE_NAME) != 0)
                {
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidName.ToUUID());
                    charact.SetValue(name);
                    writeMask &= ~WRITE_NAME;
                }
                else if ((writeMask & WRITE_PIN) != 0)
                {
                    charact = gservice.GetCharacteristic(Configurations.Device1851Data.UuidPin.ToUUID());
                    charact.SetValue(pin);
                    writeMask &= ~WRITE_PIN;
                }

                // STATE_WRITE holds further writes until this one is acknowledged.
                if (charact != null)
                {
                    service.WriteCharacteristic(charact);
                    state = STATE_WRITE;
                }
            }
        }

        /// <summary>
        /// Accepted only in STATE_RUN or STATE_WRITE; in the INIT, PIN and NEED_PIN states the
        /// change is dropped. The value is clamped to LuxMin..LuxMax and integer-divided by
        /// LuxFactor, so if the factor is 4, 103 is stored as 25. Unless a PIN is needed, Step
        /// sends it now or after the current write is acknowledged.
        /// </summary>
        public void SendLux(int value)
        {
            if (state == STATE_RUN || state == STATE_WRITE)
            {
                luxValue = Math.Min(Configurations.Device1851Data.LuxMax, Math.Max(Configurations.Device1851Data.LuxMin, value)) / Configurations.Device1851Data.LuxFactor;
                writeMask |= WRITE_LUX;

                if (!CheckNeedsPin())
                {
                    Step(null, null, false);
                }
            }
        }

        public void SendTempo(int value)
        {
            if (state == STATE_RUN || state == STATE_WRITE)
            {
                // Same clamping and integer division as SendLux, using the tempo limits and
                // factor.
                tempoValue = Math.Min(Configurations.Device1851Data.TempoMax, Math.Max(Configurations.Device1851Data.TempoMin, value)) / Configurations.Device1851Data.TempoFactor;
                writeMask |= WRITE_TEMPO;

                if (!CheckNeedsPin())
                {
                    Step(null, null, false);
                }
            }
        }

        public void SendSensi(int value)
        {
            if (state == STATE_RUN || state == STATE_WRITE)
            {
                // Sensi is clamped but not scaled; the fragment sends 2, 3 or 5 for its three
                // spinner positions.
                sensiValue = Math.Min(Configurations.Device1851Data.SensiMax, Math.Max(Configurations.Device1851Data.SensiMin, value));
                writeMask |= WRITE_SENSI;
                if (!CheckNeedsPin())
                {
                    Step(null, null, false);
                }
            }
        }

        public void SendName(string value)
        {
            if (state == STATE_RUN || state == STATE_WRITE)
            {
                // A fresh zero-filled buffer, so a short name is padded with zero bytes up to
                // NameLength.
                name = new byte[Configurations.Device1851Data.NameLength];

                // Asterisks are removed, then characters are dropped from the end until the UTF-8
                // form fits; e.g. with a limit of 14, a 16-byte name loses trailing characters
                // until it is at most 14 bytes.
                value = value.Trim().Replace("*", "");
                while (System.Text.Encoding.UTF8.GetByteCount(value) > Configurations.Device1851Data.NameLength)
                    value = value.Substring(0, value.Length - 1);
                System.Text.Encoding.UTF8.GetBytes(value, 0, value.Length, name, 0);

                writeMask |= WRITE_NAME;
                if (!CheckNeedsPin())
                {
                    Step(null, null, false);
                }
            }
        }

        public void SendPin(string value)
        {
            if (state == STATE_RUN || state == STATE_WRITE)
            {
                pin = new byte[Configurations.Device1851Data.PinLength];
                pinString = value.Trim();

                int len = System.Text.Encoding.UTF8.GetByteCount(pinString);
                // Only a PIN of exactly PinLength UTF-8 bytes, or of zero bytes, is queued, and
                // any other length is ignored; this path calls Step without CheckNeedsPin.
                if (len == Configurations.Device1851Data.PinLength || len == 0)
                {
                    System.Text.Encoding.UTF8.GetBytes(pinString, 0, pinString.Length, pin, 0);
                    writeMask |= WRITE_PIN;

                    Step(null, null, false);
                }
            }
        }

        /// <summary>
        /// When ScanDevice.GetIsLockedFromName is true for deviceName and no pin is known, opens
        /// the PIN dialog and parks the machine in STATE_NEED_PIN. The Send methods then drop
        /// changes until the dialog ends through SetPin or Cancel.
        /// </summary>
        private bool CheckNeedsPin()
        {
            if (ScanDevice.GetIsLockedFromName(deviceName) && (pin == null))
            {
                AskPinDialogFragment.CreateAskPin(this).Show(SupportFragmentManager, "DIALOG");
                state = STATE_NEED_PIN;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns to STATE_RUN without calling Step, so a write left in writeMask goes out with
        /// the next Step call.
        /// </summary>
        void AskPinDialogFragment.ISetPin.Cancel()
        {
            state = STATE_RUN;
        }

        void AskPinDialogFragment.ISetPin.SetPin(string value)
        {
            // A PIN of the wrong length clears pin and returns to STATE_RUN, so the next change asks again.
            pin = new byte[Configurations.Device1851Data.PinLength];
            value = value.Trim();
            // A PIN of the right length moves to STATE_WRITE_PIN and Step writes it at once; the
            // pending change waits in writeMask until the read-back returns to STATE_RUN.
            if (System.Text.Encoding.UTF8.GetByteCount(value) == Configurations.Device1851Data.PinLength)
            {
                System.Text.Encoding.UTF8.GetBytes(value, 0, value.Length, pin, 0);
                state = STATE_WRITE_PIN;

                Step(null, null, false);
            }
            else
            {
                pin = null;
                state = STATE_RUN;
            }
        }

        /// <summary>
        /// Posts the action to the UI thread and runs it only if the fragment added by SetupUI is
        /// still found under its TAG; otherwise the update is skipped.
        /// </summary>
        void WithBleConfigure1851FragmentOnUiThread(Action<BleConfigure1851Fragment> action)
        {
            RunOnUiThread(() =>
            {
                if (SupportFragmentManager.FindFragmentByTag(BleConfigure1851Fragment.TAG) is BleConfigure1851Fragment ctrl)
                    action.Invoke(ctrl);
            });
        }

        /// <summary>
        /// Adds the control fragment into the controls container under TAG, the tag
        /// WithBleConfigure1851FragmentOnUiThread searches for.
        /// </summary>
        void SetupUI()
        {
            var ctrl = new BleConfigure1851Fragment();

            SupportFragmentManager.BeginTransaction()
                .Add(Resource.Id.controls, ctrl, BleConfigure1851Fragment.TAG)
                .Commit();
        }
    }
}
