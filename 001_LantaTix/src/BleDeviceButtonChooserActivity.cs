/*
 * Shows a single step in which the user picks which button number to use for an ENOCEAN or FINDER
 * button on a device, and returns that choice to the caller. UpdateData loads the button named by
 * the ButtonId extra, using the device table or the device-button table depending on the
 * ButtonType extra. UpdateUI moves from the start step to the choose step, which places a reused
 * fragment with arguments copied from the intent. Scan results for matching buttons are forwarded
 * to that fragment, which reports the selection back through IManager. Next sets an Ok result
 * carrying the incoming ids plus the chosen number and auto-pair flag.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.Widget;
using System.Threading.Tasks;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class BleDeviceButtonChooserActivity : BleDeviceStepperBase, BleDeviceConfigureChooseButtonsFragment.IManager
    {
        /// <summary>
        /// Only one of these is loaded per UpdateData, depending on ButtonType; the other keeps its
        /// earlier value, which is null at first.
        /// </summary>
        Common.Device finderButton;
        Common.DeviceButton enoceanButton;

        BleDeviceConfigureChooseButtonsFragment configureButtonsFragment;

        public int Channel { get; private set; }

        /// <summary>
        /// Starts at UiStepStart; the first UpdateUI advances it to UiStepChooseButtons, and later
        /// calls leave it there.
        /// </summary>
        int uiStep = UiStepStart;

        /// <summary>
        /// Filled by the fragment through IManager.SetButtonConfiguration and copied into the
        /// result by ExecuteResult; stays 0 until the fragment reports a choice.
        /// </summary>
        int selectedButtonNumber;
        bool isAutoPair;

        const int UiStepStart = 1;
        const int UiStepChooseButtons = 2;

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
                // Any ButtonType other than "FINDER", including a missing one, loads from the
                // device-button table.
                if (Intent.GetStringExtra(Parameters.ButtonType) == "FINDER")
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
            // The title is set only once DeviceInfo is loaded.
            if (DeviceInfo != null)
            {
                using (var p = new Platform(this))
                {
                    Toolbar.Title = Resources.GetString(Resource.String.device_configure_corner_title);
                }
            }

            // Only the first pass advances the step, so later resumes don't replace the fragment
            // again.
            if (uiStep == UiStepStart)
            {
                UpdateStep(UiStepChooseButtons);
            }
        }

        void UpdateStep(int nextStep)
        {
            uiStep = nextStep;

            AndroidX.Fragment.App.Fragment fragment = null;

            if (uiStep == UiStepChooseButtons)
            {
                // The fragment is created once and reused, so a later UpdateStep keeps the same
                // instance.
                var frag = configureButtonsFragment ?? (configureButtonsFragment = new BleDeviceConfigureChooseButtonsFragment());

                fragment = frag;

                ShowNext (true);
                ShowBack (false);
            }

            if (fragment != null)
            {
                // Any existing arguments bundle is reused; a null device info or name becomes an
                // empty string, so the fragment always receives these two keys.
                fragment.Arguments = fragment.Arguments ?? new Bundle();

                fragment.Arguments.PutString(Parameters.DeviceTag, DeviceInfo?.Tag ?? "");
                fragment.Arguments.PutString(Parameters.DeviceName, Device?.Name ?? "");
                fragment.Arguments.PutString(Parameters.ButtonType, Intent.GetStringExtra(Parameters.ButtonType));
                fragment.Arguments.PutInt(Parameters.ScenarioIndex, Intent.GetIntExtra(Parameters.ScenarioIndex, 0));

                // Replace swaps out whatever fragment was in layout_content; the tag names the
                // step, for example STEP-2.
                this.SupportFragmentManager
                    .BeginTransaction()
                    .Replace(Resource.Id.layout_content, fragment, $"STEP-{uiStep}")
                    .Commit();
            }
        }

        protected override void HandleScanResult(object sender, ScanResultEventArgs args)
        {
            // Scan results are ignored until the base class has loaded Device.
            if (Device == null)
            {
                return;
            }

            var address = args.Device.Device.Address;

            if (uiStep == UiStepChooseButtons)
            {
                // Any ENOCEAN-tagged device is forwarded, while other devices pass only when their
                // address equals the loaded finder button's; with no finder button loaded, the
                // address test is false.
                if (args.Device.Device.Tag == "ENOCEAN" ||
                    finderButton?.Address == address)
                {
                    configureButtonsFragment.Update(args.Device);
                }
            }
        }

        protected override void HandleNext(object sender, System.EventArgs e)
        {
            if (uiStep == UiStepChooseButtons)
            {
                // The result is set before Finish so the caller receives it in its
                // OnActivityResult.
                ExecuteResult();

                this.Finish();
            }
        }

        protected override void HandleBack(object sender, System.EventArgs e)
        {
            if (uiStep == UiStepChooseButtons)
            {
                // Back returns Canceled with no data.
                SetResult(Result.Canceled);
                this.Finish();
            }
        }

        void ExecuteResult()
        {
            // result
            var data = new Intent();

            // The incoming ids are echoed back so the caller can match the choice to its button
            // and scenario; missing extras become 0.
            data.PutExtra(Parameters.PlantId, Intent.GetIntExtra(Parameters.PlantId, 0));
            data.PutExtra(Parameters.DeviceId, Intent.GetIntExtra(Parameters.DeviceId, 0));
            data.PutExtra(Parameters.ButtonId, Intent.GetIntExtra(Parameters.ButtonId, 0));
            data.PutExtra(Parameters.ButtonType, Intent.GetStringExtra(Parameters.ButtonType));
            data.PutExtra(Parameters.ScenarioIndex, Intent.GetIntExtra(Parameters.ScenarioIndex, 0));

            data.PutExtra(Parameters.ButtonNumber, selectedButtonNumber);
            data.PutExtra(Parameters.ButtonIsAutoPair, isAutoPair);

            SetResult(Result.Ok, data);
        }


        void BleDeviceConfigureChooseButtonsFragment.IManager.SetButtonConfiguration(int selectedButtonNumber, bool isAutoPair)
        {
            this.selectedButtonNumber = selectedButtonNumber;
            this.isAutoPair = isAutoPair;

            // Next is disabled while the selected number is 0.
            ShowNext(selectedButtonNumber == 0);
        }
    }
}
