/*
 * Shows and edits one device's settings for the hosting activity, which it reaches through
 * IBle1851Manager from OnAttach. The activity pushes device values in through the Set methods.
 * Input from the sensi spinner, the lux and tempo seek bars and their step buttons is clamped,
 * shown at once and passed back through the manager's Send methods. The rename and set-PIN buttons
 * open dialogs targeted at this fragment, and their callbacks forward the new name or PIN to the
 * manager.
 */
using System;

using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.Fragment.App;

namespace LantaTix
{
    public class BleConfigure1851Fragment : Fragment, DeviceRenameDialogFragment.IRename, AskPinDialogFragment.ISetPin
    {
        public const string TAG = "BleConfigure1851Fragment";

        /// <summary>
        /// Set in OnAttach; a host that does not implement IBle1851Manager makes the cast throw
        /// InvalidCastException.
        /// </summary>
        IBle1851Manager ble1851Manager;

        Spinner sensi;
        SeekBar lux;
        SeekBar tempo;
        TextView luxValue;
        TextView tempoValue;
        TextView crepuValue;
        TextView name;
        TextView address;
        TextView rele;
        ImageButton rename;
        ImageButton setpin;

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);

            ble1851Manager = (IBle1851Manager)context;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.BleConfigure1851FragmentLayout, container, false);

            // Spinner positions 0, 1 and 2 correspond to device sensi values 2, 3 and 5; SetSensi
            // and SensiChanged hold the two directions of this mapping.
            var adapter = new ArrayAdapter<string>(Activity, Android.Resource.Layout.SimpleSpinnerItem, Resources.GetStringArray(Resource.Array.SpinnerArray));
            adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            sensi = view.FindViewById<Spinner>(Resource.Id.sensi);
            sensi.Adapter = adapter;
            sensi.ItemSelected += SensiChanged;

            lux = view.FindViewById<SeekBar>(Resource.Id.lux);
            // Only releasing the thumb sends a value, so dragging does not produce one write per
            // step.
            lux.StopTrackingTouch += LuxChanged;
            luxValue = view.FindViewById<TextView>(Resource.Id.luxValue);
            // The Inc and Dec buttons step by LuxFactor from the current bar position, one device
            // unit at a time.
            view.FindViewById<Button>(Resource.Id.luxInc).Click += LuxInc;
            view.FindViewById<Button>(Resource.Id.luxDec).Click += LuxDec;

            tempo = view.FindViewById<SeekBar>(Resource.Id.tempo);
            tempo.StopTrackingTouch += TempoChanged;
            tempoValue = view.FindViewById<TextView>(Resource.Id.tempoValue);
            view.FindViewById<Button>(Resource.Id.tempoInc).Click += TempoInc;
            view.FindViewById<Button>(Resource.Id.tempoDec).Click += TempoDec;

            crepuValue = view.FindViewById<TextView>(Resource.Id.crepuValue);
            rele = view.FindViewById<TextView>(Resource.Id.rele);

            name = view.FindViewById<TextView>(Resource.Id.name);
            address = view.FindViewById<TextView>(Resource.Id.address);
            rename = view.FindViewById<ImageButton>(Resource.Id.rename);
            rename.Click += HandleRename;

            setpin = view.FindViewById<ImageButton>(Resource.Id.setpin);
            setpin.Click += HandleSetPin;

            return view;
        }

        public override void OnStart()
        {
            base.OnStart();

            // Starts in the disconnected look with rename and set-PIN hidden; the activity's
            // connected broadcast fills in the address and name.
            SetName(null);
            SetConnected(null, false);
        }

        /// <summary>
        /// A non-null address is shown along with the rename button, and set-PIN appears only when
        /// canSetPin is true. A null address shows the disconnected text and hides both buttons.
        /// </summary>
        public void SetConnected(string deviceAddress, bool canSetPin)
        {
            if (deviceAddress != null)
            {
                address.Text = deviceAddress;
                rename.Visibility = ViewStates.Visible;
                setpin.Visibility = canSetPin ? ViewStates.Visible : ViewStates.Gone;
            }
            else
            {
                address.Text = Resources.GetString(Resource.String.BleDeviceDisconnected);
                rename.Visibility = ViewStates.Gone;
                setpin.Visibility = ViewStates.Gone;
            }
        }

        public void SetName(string value)
        {
            name.Text = value ?? "";
        }

        public void SetSensi(int value)
        {
            // Device values other than 2, 3 and 5 leave the selection unchanged.
            switch (value)
            {
                case 2:
                    sensi.SetSelection(0);
                    break;
                case 3:
                    sensi.SetSelection(1);
                    break;
                case 5:
                    sensi.SetSelection(2);
                    break;
            }
        }

        public void SetCrepu(int value)
        {
            crepuValue.Text = value.ToString();
        }

        public void SetLux(int value)
        {
            lux.Progress = value;
            luxValue.Text = value.ToString();
        }

        public void SetTempo(int value)
        {
            tempo.Progress = value;
            // Values below 60 show as seconds, e.g. 45s; from 60 on as minutes and seconds, so 125
            // shows 2m 5s.
            tempoValue.Text = (value < 60) ? $"{value}s" : $"{value / 60}m {value % 60}s";
        }

        public void SetRele(int value)
        {
            // Zero shows the disconnected string, any other value the connected one.
            if (value == 0)
            {
                rele.Text = Resources.GetString(Resource.String.RuleDisconnected);
            }
            else
            {
                rele.Text = Resources.GetString(Resource.String.RuleConnected);
            }
        }

        void LuxChanged(object sender, SeekBar.StopTrackingTouchEventArgs e)
        {
            // Progress is in display units; the activity divides by LuxFactor before writing.
            SendLux(lux.Progress);
        }

        void LuxInc(object sender, EventArgs e)
        {
            SendLux(lux.Progress + Configurations.Device1851Data.LuxFactor);
        }

        void LuxDec(object sender, EventArgs e)
        {
            SendLux(lux.Progress - Configurations.Device1851Data.LuxFactor);
        }

        void SendLux(int value)
        {
            // Clamped here for the bar and label; the activity clamps again against the same
            // limits.
            value = Math.Min(Configurations.Device1851Data.LuxMax, Math.Max(Configurations.Device1851Data.LuxMin, value));

            SetLux(value);
            if (ble1851Manager != null)
            {
                ble1851Manager.SendLux(value);
            }
        }

        void TempoChanged(object sender, SeekBar.StopTrackingTouchEventArgs e)
        {
            SendTempo(tempo.Progress);
        }

        void TempoInc(object sender, EventArgs e)
        {
            SendTempo(tempo.Progress + Configurations.Device1851Data.TempoFactor);
        }

        void TempoDec(object sender, EventArgs e)
        {
            SendTempo(tempo.Progress - Configurations.Device1851Data.TempoFactor);
        }

        void SendTempo(int value)
        {
            value = Math.Min(Configurations.Device1851Data.TempoMax, Math.Max(Configurations.Device1851Data.TempoMin, value));

            SetTempo(value);
            if (ble1851Manager != null)
            {
                ble1851Manager.SendTempo(value);
            }
        }

        void SensiChanged(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (ble1851Manager != null)
            {
                // A position outside 0 to 2 sends 0, which the activity clamps into
                // SensiMin..SensiMax.
                var v = 0;
                switch(e.Position)
                {
                    case 0:
                        v = 2;
                        break;
                    case 1:
                        v = 3;
                        break;
                    case 2:
                        v = 5;
                        break;
                }
                ble1851Manager.SendSensi(v);
            }
        }

        void HandleRename(object sender, EventArgs e)
        {
            // The dialog caps the name at 14 UTF-8 bytes; targeting this fragment makes it the
            // dialog's IRename listener.
            var dialog = DeviceRenameDialogFragment.Create(name.Text, 14);
            dialog.SetTargetFragment(this, 0);
            dialog.Show(Activity.SupportFragmentManager, "DIALOG");
        }

        void HandleSetPin(object sender, EventArgs e)
        {
            var dialog = AskPinDialogFragment.CreateSetPin(Activity);
            dialog.SetTargetFragment(this, 0);
            dialog.Show(Activity.SupportFragmentManager, "DIALOG");
        }

        void DeviceRenameDialogFragment.IRename.Rename(string oldName, string newName)
        {
            // Unchanged or empty names are ignored. The label shows the text as typed, while the
            // activity trims it, removes asterisks and may shorten it before writing.
            if (oldName != newName && !string.IsNullOrEmpty(newName))
            {
                name.Text = newName;

                if (ble1851Manager != null)
                {
                    ble1851Manager.SendName(newName);
                }
            }
        }

        /// <summary>
        /// Nothing to undo: the set-PIN dialog changes no state until SetPin is called.
        /// </summary>
        void AskPinDialogFragment.ISetPin.Cancel()
        {
        }

        void AskPinDialogFragment.ISetPin.SetPin(string value)
        {
            // The activity queues the PIN only when its UTF-8 length equals PinLength or is zero.
            if (ble1851Manager != null)
            {
                ble1851Manager.SendPin(value);
            }
        }
    }
}
