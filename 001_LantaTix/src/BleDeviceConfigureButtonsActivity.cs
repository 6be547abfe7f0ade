using System;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using Newtonsoft.Json;
using Square.Picasso;

using LantaTix.Configurations;
using LantaTix.Common;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class BleDeviceConfigureButtonsActivity : BleDeviceStepperBase, BleDeviceConfigureChooseButtonsFragment.IManager
    {
        private Device finderButton;
        private DeviceButton enoceanButton;

        private BleDeviceConfigureChooseButtonsFragment configureButtonsFragment;

        public int Channel { get; private set; }

        /// <summary>
        /// Button numbers run from 1 to 4; 0 means none chosen yet.
        /// </summary>
        private int selectedButtonNumber;         // 1, 2, 3, 4
        /// <summary>
        /// Slot on the device where the key is written; with auto pairing the next slot is used as
        /// well.
        /// </summary>
        private int freeButtonIndex;              // range 0 - 15, can contain default keys
        private bool isAutoPair;

        private bool isChooser;
        private byte[] secret;

        const int UiStepStart = 1;
        const int UiStepSearch = 2;
        const int UiStepFound = 3;
        const int UiStepChooseButtons = 4;
        const int UiStepWrite = 5;
        const int UiStepDone = 10;
        const int UiStepError = 20;
        private int uiStep = UiStepStart;

        protected override void SetupUI()
        {
            base.SetupUI();
        }

        protected override async Task UpdateData()
        {
            await base.UpdateData();

            Channel = Intent.GetIntExtra(Parameters.DeviceChannel, 0);

            using (var db = Platform.GetDatabase(this))
            {
                var type = Intent.GetStringExtra(Parameters.ButtonType);
                if (type == "FINDER")
                {
                    finderButton = await db.LoadDevice(Intent.GetIntExtra(Parameters.ButtonId, 0));
                }
                else
                {
                    enoceanButton = await db.LoadDeviceButton(Intent.GetIntExtra(Parameters.ButtonId, 0));
                }
            }
        }

        protected override void UpdateUI()
        {
            if (DeviceInfo != null)
            {
                using (new Platform(this))
                {
                    this.Toolbar.Title = this.Resources.GetString(Resource.String.bledeviceconfigurebuttons_headline);
                }
            }

            // The search step is started only on the first pass; later UI refreshes leave the
            // current step alone.
            if (uiStep == UiStepStart)
            {
                UpdateStep(UiStepSearch);
            }
        }

        /* Private methods */
        private void UpdateStep(int nextStep)
        {
            uiStep = nextStep;

            AndroidX.Fragment.App.Fragment fragment = null;

            switch (uiStep)
            {
                #region Search or Initialize depending GW or generic

                case UiStepSearch:
                    {
                        fragment = new BleDeviceConfigureSearchFragment();
                        ShowNext();
                        ShowBack(false);
                    }
                    break;

                case UiStepFound:
                    {
                        ShowNext(false);
                        ShowBack(false);
                    }
                    break;

                #endregion

                case UiStepChooseButtons:
                    {
                        // The chooser fragment is kept and reused, so going back to this step from
                        // the error screen or from Found keeps the fragment instance.
                        fragment = configureButtonsFragment ?? (configureButtonsFragment = new BleDeviceConfigureChooseButtonsFragment());
                        ShowNext();
                        ShowBack(false);
                    }
                    break;

                #region GENERIC

                case UiStepWrite:
                    {
                        fragment = new BleDeviceConfigureWriteFragment();
                        ShowProgress();
                        ShowBack();
                    }
                    break;

                #endregion

                #region END (DONE/ERROR)

                case UiStepDone:
                    {
                        fragment = new BleDeviceConfigureDoneFragment();
                        ShowNext(false);
                        HideBack();
                    }
                    break;

                case UiStepError:
                    {
                        fragment = new BleDeviceConfigureErrorFragment();
                        ShowNext(false);
                        HideBack();
                    }
                    break;
                #endregion
            }

            if (fragment != null)
            {
                // Every step fragment gets the same arguments, so each one can read the device
                // tag, names, button type and scenario index without asking the activity.
                fragment.Arguments = fragment.Arguments ?? new Bundle();
                fragment.Arguments.PutString(Parameters.DeviceTag, this.DeviceInfo?.Tag ?? "");
                fragment.Arguments.PutString(Parameters.DeviceName, this.Device?.Name ?? "");
                fragment.Arguments.PutString(Parameters.ButtonType, this.Intent.GetStringExtra(Parameters.ButtonType));
                // The Done screen uses this tag and falls back to a default text when it is empty,
                // which is always the case for a non-Finder button.
                fragment.Arguments.PutString(Parameters.ButtonTag, this.finderButton != null ? this.finderButton.Tag : "");
                fragment.Arguments.PutInt(Parameters.ScenarioIndex, this.Intent.GetIntExtra(Parameters.ScenarioIndex, 0));

                // The tag names the step, for example "STEP-5" for the write step.
                SupportFragmentManager.BeginTransaction().Replace(Resource.Id.bledeviceconfigurebuttons_content, fragment, $"STEP-{uiStep}").Commit();
            }

        }

        /* BT Outbound methods */

        protected override void HandleScanResult(object sender, ScanResultEventArgs args)
        {
            if (Device == null)
            {
                return;
            }

            var address = args.Device.Device.Address;

            // Only the device being configured moves the wizard on, and only while it is still
            // searching; later scan results for it do nothing here.
            if (uiStep == UiStepSearch && Device.Address == address)
            {
                #region Found GW device

                UpdateStep(UiStepFound);

                #endregion
            }

            if (uiStep == UiStepChooseButtons)
            {

                // While the user is choosing, advertisements from any EnOcean switch are passed
                // on, but from a Finder button only when they come from the one being configured.
                if (args.Device.Device.Tag == "ENOCEAN" || this.finderButton?.Address == address)
                {
                    configureButtonsFragment.Update(args.Device);

                }
            }
        }

        /* Custom button handling methods */
        protected override void HandleNext(object sender, EventArgs e)
        {
            switch (uiStep)
            {
                case UiStepFound:
                    {
                        UpdateStep(UiStepChooseButtons);
                        break;
                    }

                    #region Custom operation
                case UiStepChooseButtons:
                    {
                        UpdateStep(UiStepWrite);
                        // The step is switched before the write starts, so the progress screen
                        // shows while the commands are being sent.
                        ExecuteWrite().ContinueWith(t => RunOnUiThread(() => ShowError(t.Exception)), TaskContinuationOptions.OnlyOnFaulted);
                    }
                    break;

                case UiStepDone:
                    {
                        Finish();
                    }
                    break;

                // Next on the error screen goes back to the chooser with the previous selection
                // kept, so the user can retry the write.
                case UiStepError:
                    {
                        UpdateStep(UiStepChooseButtons);
                    }
                    break;

                    #endregion
            }
        }

        protected override void HandleBack(object sender, EventArgs e)
        {
            switch (uiStep)
            {
                case UiStepSearch:
                case UiStepFound:
                    {
                        Finish();
                    }
                    break;

                // Back from the chooser goes to Found, not Search, because the device was already
                // found.
                case UiStepChooseButtons:
                    {
                        UpdateStep(UiStepFound);
                    }
                    break;
            }
        }

        private async Task ExecuteWrite()
        {
            using (var db = Platform.GetDatabase(this))
            {
                // The free slot is looked up per device and channel each time a write starts, so a
                // retry after an error reads it again.
                freeButtonIndex = await db.GetButtonsFreeIndexByDevice(Device.Handle, Channel);
                // A Finder button hands over its stored master key; an EnOcean button the secret
                // in its label data.
                secret = this.finderButton != null ? (await db.LoadKeyByDevice(this.finderButton.Handle, Key.TypeMaster)).Secret : Key.ExtractSecret(this.enoceanButton.Data, Key.TypeEnocean);
            }

           
            var encoder = await BleDeviceEncoder.CreateWithMasterKey(Device);
            var data = new byte[20];
            Btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID());

            // The secret fills the front of the 20-byte payload and bytes 16 to 19 hold the
            // settings, so the secret must be at most 16 bytes or it overlaps or overruns them.
            Array.Copy(secret, data, secret.Length);
            data[16] = (byte)Channel;
            // Byte 17 carries the chosen button as a shifted bit plus one: buttons 1, 2, 3 and 4
            // give (1<<1)+1=3, 5, 9 and 17.
            data[17] = (byte)((1 << selectedButtonNumber) + 1); // from 2 - 16
            data[18] = (byte)freeButtonIndex;
            data[19] = (byte)(isAutoPair ? 1 : 0);

            // Both commands use opcode 0x60 and the same encoder, and differ only in bytes 17 and
            // 18; bytes 0 to 16 and 19 carry over from the first payload.
            var cmd = await encoder.EncodeCommand(0x60, data);
            // Writes are only queued here; nothing is sent until Btm.Start runs, and each write
            // counts as accepted only when the reply's first byte is 0x00.
            Btm.Write(BleDeviceData.UuidCommands.ToUUID(), cmd).Check(BleDeviceData.UuidCommands.ToUUID(), (b) => b[0] == 0x00);

            // if autopair is set then this command intercepts only the following +1 of button number index
            if (isAutoPair)
            {
                data[16] = (byte)Channel;
                // The addition binds before the shift, so this shifts by selectedButtonNumber+1
                // and targets the following button: button 1 gives (1<<2)+1=5, button 3 gives
                // (1<<4)+1=17.
                data[17] = (byte)((1 << selectedButtonNumber + 1) + 1); // from 2 - 16
                // The second command takes the slot right after the first, so freeButtonIndex+1
                // must also be a free slot on the device.
                data[18] = (byte)(freeButtonIndex + 1);

                cmd = await encoder.EncodeCommand(0x60, data);
                Btm.Write(BleDeviceData.UuidCommands.ToUUID(), cmd).Check(BleDeviceData.UuidCommands.ToUUID(), (b) => b[0] == 0x00);
            }

            // Any failed write or check ends the whole transaction, and the error path returns
            // before the keys are stored or the plant is flagged for sync.
            try
            {
                await Btm.Start();
            }
            catch (Exception e)
            {
                ShowError(e);
                return;
            }
            finally
            {
                // The manager is cleared on success and on failure, so each attempt from the error
                // screen builds a new one.
                Btm = null;
            }

            await ExecuteDone();
            UpdateStep(UiStepDone);
        }

        /// <summary>
        /// Stores one key per button written to the device, two when auto pairing is on, then flags
        /// the plant for cloud sync; it runs only after every write has been accepted.
        /// </summary>
        private async Task ExecuteDone()
        {
            // The key type follows the button kind: a loaded Finder button gives a Finder button
            // key, anything else gives an EnOcean key.
            var keyType = this.finderButton != null ? Key.TypeFinderButton : Key.TypeEnocean;

            using (var db = Platform.GetDatabase(this))
            {
                // preserve configured keys in a shadow database
                await db.CreateKey(Device.Handle, keyType, secret, (k) =>
                {
                    // Only one of the two button fields is loaded from the intent, so the handle
                    // is taken from whichever one is set.
                    k.DeviceButtonHandle = this.finderButton?.Handle ?? this.enoceanButton?.Handle;
                    k.Channel = Channel;
                    k.Button = selectedButtonNumber;
                    k.Index = (byte)freeButtonIndex;
                });

                if (isAutoPair)
                {
                    await db.CreateKey(Device.Handle, keyType, secret, (k) =>
                    {
                        k.DeviceButtonHandle = this.finderButton?.Handle ?? this.enoceanButton?.Handle;
                        k.Channel = Channel;
                        // These values match the second command: the next button number and the
                        // next slot index.
                        k.Button = selectedButtonNumber + 1;
                        k.Index = (byte)freeButtonIndex + 1;
                    });
                } 
                
                // flag the new config for Cloud synchronization
                await db.MarkPlantForSync(Device.PlantHandle);
                // The plant is flagged locally before the cloud call, so the flag is already set
                // if that call fails.
                await LanviVex.UpdatePlant(new Platform(this), Device.PlantHandle, null, null);
            }
        }

        private void ShowError(Exception e)
        {

            Platform.Debug("(DEVICE INIT) Exception occurred while configuring device: " + e);

            Platform.Debug("(DEVICE INIT) Removing temporary master key and all slave keys");

            UpdateStep(UiStepError);
        }

        #region BleDeviceConfigureChooseButtonsFragment.IManager methods

        /// <summary>
        /// Called by the chooser each time a button or the auto pair switch changes; the activity
        /// keeps the latest values for the write.
        /// </summary>
        void BleDeviceConfigureChooseButtonsFragment.IManager.SetButtonConfiguration(int selectedButtonNumber, bool isAutoPair)
        {
            this.selectedButtonNumber = selectedButtonNumber;
            this.isAutoPair = isAutoPair;
            ShowNext(selectedButtonNumber == 0);
        }

        #endregion
    }

    public class BleDeviceConfigureSearchFragment : CommonStepPictureFragment<BleDeviceConfigureButtonsActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            var name = this.Arguments.GetString(Parameters.DeviceName);

            using (var platform = new Platform(this.Activity))
            {
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.bledeviceconfigurebuttons_search_title), name);
                Text.Text = Activity.Resources.GetString(Resource.String.bledeviceconfigurebuttons_search_text);
            }

            SetImageResource(Resource.Drawable.gui_step1_bluetooth);
        }
    }

    public class BleDeviceConfigureChooseButtonsFragment : BaseFragment<BleDeviceConfigureChooseButtonsFragment.IManager>
    {
        public interface IManager
        {
            void SetButtonConfiguration(int selectedButtonNumber, bool isAutoPair);
        }

        protected override int ViewResourceId => Resource.Layout.fragment_bledevice_chooser_buttons;

        private Button button1;
        private Button button2;
        private Button button3;
        private Button button4;
        private TextView topText;
        private TextView bottomText;
        private Switch isAutoPair;

        private int selectedButtonNumber;
        private int highlightButtonNumber;

        private bool isScenario;
        private bool isEnocean;

        protected override void SetupView(View view)
        {
            base.SetupView(view);

            var deviceTag = Arguments.GetString(Parameters.DeviceTag);

            // A scenario index above 0 hides the auto pair switch even for double-button devices.
            isScenario = Arguments.GetInt(Parameters.ScenarioIndex, 0) > 0;
            isEnocean = Arguments.GetString(Parameters.ButtonType) == "ENOCEAN";

            button1 = view.FindViewById<Button>(Resource.Id.fragment_bledevice_chooser_buttons_button1);
            button2 = view.FindViewById<Button>(Resource.Id.fragment_bledevice_chooser_buttons_button2);
            button3 = view.FindViewById<Button>(Resource.Id.fragment_bledevice_chooser_buttons_button3);
            button4 = view.FindViewById<Button>(Resource.Id.fragment_bledevice_chooser_buttons_button4);

            topText = view.FindViewById<TextView>(Resource.Id.fragment_bledevice_chooser_buttons_toptext);
            bottomText = view.FindViewById<TextView>(Resource.Id.fragment_bledevice_chooser_buttons_bottomtext);
            isAutoPair = view.FindViewById<Switch>(Resource.Id.fragment_bledevice_chooser_buttons_isautopair);

            // Only these two device tags offer pairing a button together with the next one.
            var doubleButton = deviceTag == "1571" || deviceTag == "1521";

            view.FindViewById<View>(Resource.Id.fragment_bledevice_chooser_buttons_isautopair).SetVisible(doubleButton && !isScenario, ViewStates.Invisible);
            view.FindViewById<View>(Resource.Id.fragment_bledevice_chooser_buttons_subtext).SetVisible(isEnocean, ViewStates.Invisible);
            view.FindViewById<View>(Resource.Id.fragment_bledevice_chooser_buttons_split).SetVisible(isEnocean, ViewStates.Gone);
        }

        /// <summary>
        /// Handlers are removed on pause and added again on resume, so each one is attached only
        /// once at a time.
        /// </summary>
        public override void OnPause()
        {
            base.OnPause();

            button1.Click -= HandleButton1Click;
            button2.Click -= HandleButton2Click;
            button3.Click -= HandleButton3Click;
            button4.Click -= HandleButton4Click;
            isAutoPair.CheckedChange -= HandleIsAutoPairChanged;
        }

        public override void OnResume()
        {
            base.OnResume();

            button1.Click += HandleButton1Click;
            button2.Click += HandleButton2Click;
            button3.Click += HandleButton3Click;
            button4.Click += HandleButton4Click;
            isAutoPair.CheckedChange += HandleIsAutoPairChanged;
        }

        /// <summary>
        /// Switching auto pair keeps the current button; if none is chosen yet it passes 0.
        /// </summary>
        void HandleIsAutoPairChanged(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            Manager.SetButtonConfiguration(selectedButtonNumber, isAutoPair.Checked);
        }

        void HandleButton1Click(object sender, EventArgs args)
        {
            Manager.SetButtonConfiguration(selectedButtonNumber = 1, isAutoPair.Checked);
            UpdateUI();
        }

        void HandleButton2Click(object sender, EventArgs args)
        {
            Manager.SetButtonConfiguration(selectedButtonNumber = 2, isAutoPair.Checked);
            UpdateUI();
        }

        void HandleButton3Click(object sender, EventArgs args)
        {
            Manager.SetButtonConfiguration(selectedButtonNumber = 3, isAutoPair.Checked);
            UpdateUI();
        }

        void HandleButton4Click(object sender, EventArgs args)
        {
            Manager.SetButtonConfiguration(selectedButtonNumber = 4, isAutoPair.Checked);
            UpdateUI();
        }

        private void UpdateUI()
        {
            if (this.Activity != null)
            {


                button1.SetBackgroundResource(Resource.Drawable.gui_bledevice_button);
                button2.SetBackgroundResource(Resource.Drawable.gui_bledevice_button);
                button3.SetBackgroundResource(Resource.Drawable.gui_bledevice_button);
                button4.SetBackgroundResource(Resource.Drawable.gui_bledevice_button);

                // The selected button is drawn first and the highlight after, so a button that is
                // both shows the highlight.
                switch (selectedButtonNumber)
                {
                    case 1:
                        button1.SetBackgroundResource(Resource.Drawable.gui_bledevice_button_filled);
                        break;
                    case 2:
                        button2.SetBackgroundResource(Resource.Drawable.gui_bledevice_button_filled);
                        break;
                    case 3:
                        button3.SetBackgroundResource(Resource.Drawable.gui_bledevice_button_filled);
                        break;
                    case 4:
                        button4.SetBackgroundResource(Resource.Drawable.gui_bledevice_button_filled);
                        break;
                }

                // show valid or highlight
                switch (highlightButtonNumber)
                {
                    case 1:
                        button1.SetBackgroundResource(Resource.Drawable.gui_bledevice_button_filled_done);
                        break;
                    case 2:
                        button2.SetBackgroundResource(Resource.Drawable.gui_bledevice_button_filled_done);
                        break;
                    case 3:
                        button3.SetBackgroundResource(Resource.Drawable.gui_bledevice_button_filled_done);
                        break;
                    case 4:
                        button4.SetBackgroundResource(Resource.Drawable.gui_bledevice_button_filled_done);
                        break;
                }
            }
        }

        /// <summary>
        /// Marks the button being pressed on the real switch so the user can match it to a button
        /// on screen.
        /// </summary>
        public void Update(ScanDevice device)
        {
            if (device.Device.Tag == "ENOCEAN")
            {
                var (buttonNumber, pressed) = BleDeviceSupport.GetEnoceanButtonValue(device.Device.Data);
                // A release clears the highlight, so it shows only while the button is held down.
                highlightButtonNumber = pressed ? buttonNumber : 0;
            }
            else if (device.Device.Tag == "1YP2")
            {
                // For this tag only buttons 1 and 2 are checked; button 1 wins if both report a
                // double press.
                if (BleDeviceSupport.GetDeviceButtonStatus("1YP2", device.Device.Data, 1) == DeviceStatus.Double)
                {
                    highlightButtonNumber = 1;
                }
                else if (BleDeviceSupport.GetDeviceButtonStatus("1YP2", device.Device.Data, 2) == DeviceStatus.Double)
                {
                    highlightButtonNumber = 2;

                }
                else
                {
                    highlightButtonNumber = 0;
                }
            }

            UpdateUI();
        }
    }

    public class BleDeviceConfigureWriteFragment : CommonStepPictureFragment<BleDeviceConfigureButtonsActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            var deviceTag = this.Arguments.GetString(Parameters.DeviceTag);

            using (var platform = new Platform(this.Activity))
            {
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.bledeviceconfigurebuttons_write_title), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, "ref1"));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.bledeviceconfigurebuttons_write_text), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, "ref1"));
            }

            SetImageResource(Resource.Drawable.devization_icon_default_alt);
        }
    }

    public class BleDeviceConfigureDoneFragment : CommonStepPictureFragment<BleDeviceConfigureButtonsActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            var deviceTag = this.Arguments.GetString(Parameters.ButtonTag);

            using (var platform = new Platform(this.Activity))
            {
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.bledeviceconfigurebuttons_done_title), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, "ref1"));
                // Without a Finder button tag, the default text is used instead of the device
                // name.
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.bledeviceconfigurebuttons_done_text), string.IsNullOrWhiteSpace(deviceTag) ? GetString(Resource.String.bledeviceconfigurebuttons_done_text_def) : UXBleDeviceUtils.GetDeviceString(platform, deviceTag, "ref1"));
            }

            SetImageResource(Resource.Drawable.gui_step1_success);
        }
    }

    public class BleDeviceConfigureErrorFragment : CommonStepPictureFragment<BleDeviceConfigureButtonsActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            var deviceTag = this.Arguments.GetString(Parameters.DeviceTag);

            using (var platform = new Platform(this.Activity))
            {
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.bledeviceconfigurebuttons_error_title), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, "ref1"));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.bledeviceconfigurebuttons_error_text), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, "ref1"));
            }

            SetImageResource(Resource.Drawable.gui_step1_error);
        }
    }
}
