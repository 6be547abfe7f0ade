/*
 * Runs a step-by-step wizard that hands a plant over to a recipient: recipient details, whether to
 * use a PIN, the PIN itself, and a summary. The activity holds the shared state in ShareInfo and
 * the current step. It swaps one fragment into fragment_container per step and re-runs UpdateUI
 * after every change to set the Back and Next buttons. Each fragment reads ShareInfo from its host
 * activity when its view is created and pushes edits back through UpdateShareRecipient,
 * UpdateSharePin or ExecutePinSkip. On the summary step Next calls LanviVex.HandoverPlant and
 * closes the screen.
 */
using System.Threading.Tasks;

using Android.Views;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;

using AndroidX.Fragment.App;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;

using LantaTix.Common;
using System;

using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Android.App.Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class PlantShareActivity : AppCompatActivity
    {
        /// <summary>
        /// Loaded by UpdateData from the PlantId extra; its Handle is copied into ShareInfo when
        /// the handover starts.
        /// </summary>
        public Plant Plant { get; private set; }
        /// <summary>
        /// Created in SetupUI from the intent extras and read by every step fragment through the
        /// host activity.
        /// </summary>
        public PlantShareInfo ShareInfo { get; private set; }
        /// <summary>
        /// Set in UpdateData; the recipient fragment uses it to block editing of all three fields.
        /// </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Values held in step. StepInit lasts only until the first UpdateUI call swaps in the
        /// recipient fragment.
        /// </summary>
        const int StepInit = 0;
        const int StepRecipient = 1;
        const int StepAskPin = 2;
        const int StepChoosePin = 3;
        const int StepSummary = 4;

        Toolbar toolbar;
        Button prev;
        Button next;

        int step = 0;
        /// <summary>
        /// Set once the handover has started, which keeps the Finish button disabled.
        /// </summary>
        bool sharing;

        /// <summary>
        /// The order matters. SetupUI creates ShareInfo from the extras, UpdateData may overwrite
        /// it with the current user's details, and only then does UpdateUI create the first
        /// fragment. That way the fragment sees the final values and the read-only flag.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.SetContentView(Resource.Layout.PlantShare);

            SetupUI();
            await UpdateData();
            UpdateUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        private void SetupUI()
        {
            toolbar = this.FindViewById<Toolbar>(Resource.Id.toolbar);
            prev = this.FindViewById<Button>(Resource.Id.back_btn);
            prev.Click += HandlePrevClick;
            prev.SetText(Resource.String.back);

            next = this.FindViewById<Button>(Resource.Id.next_btn);
            next.Click += HandleNextClick;

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);

            // Missing extras become empty strings, so the Trim calls and comparisons in UpdateUI
            // never meet null from here.
            this.ShareInfo = new PlantShareInfo
            {
                RecipientEmail = this.Intent.GetStringExtra(Parameters.RecipientEmail) ?? "",
                RecipientGivenName = this.Intent.GetStringExtra(Parameters.RecipientGivenName) ?? "",
                RecipientLastName = this.Intent.GetStringExtra(Parameters.RecipientLastName) ?? "",
            };
        }

        private void UpdateUI()
        {
            if (this.Plant != null)
            {
                if (this.Title != this.Plant.Name)
                    SupportActionBar.Title = Title = this.Plant.Name;
            }

            // Happens only on the first call; later calls skip it because step has already moved
            // on.
            if (step == StepInit)
            {
                this.SupportFragmentManager.BeginTransaction()
                    .Replace(Resource.Id.fragment_container, new PlantShareRecipientFragment(), "STEP")
                    .Commit();
                step = StepRecipient;
            }

            // Both buttons start enabled and each step below disables what it must. StepAskPin
            // takes the default branch and keeps both enabled.
            prev.Enabled = true;
            next.Enabled = true;
            next.SetText(Resource.String.next);

            switch (step)
            {
                case StepRecipient:
                    prev.Enabled = false;
                    // Sharing with one's own address is blocked when typed, regardless of the other fields;
                    // the comparison ignores case and surrounding spaces.
                    if (!this.Intent.GetBooleanExtra(Parameters.RecipientIsMyYesly, false) && LanviVex.Configuration.UserEmail.Trim().ToLower() == ShareInfo.RecipientEmail.Trim().ToLower())
                    {
                        next.Enabled = false;
                        Toast.MakeText(this, this.Resources.GetString(Resource.String.plant_share_admin_is_user), ToastLength.Long).Show();
                        break;
                    }

                    // All three fields must hold non-blank text. For example, an email with an
                    // empty last name leaves Next disabled.
                    var stepValid = !string.IsNullOrWhiteSpace(ShareInfo.RecipientEmail)
                        && !string.IsNullOrWhiteSpace(ShareInfo.RecipientGivenName)
                        && !string.IsNullOrWhiteSpace(ShareInfo.RecipientLastName);

                    prev.Enabled = false;
                    next.Enabled = stepValid;
                    break;
                case StepChoosePin:
                    // Exactly five characters are required: "1234" keeps Next disabled and "12345"
                    // enables it. The characters themselves are not checked.
                    next.Enabled = ShareInfo.Pin != null && ShareInfo.Pin.Length == 5;
                    break;
                case StepSummary:
                    next.SetText(Resource.String.finish);
                    // After Finish is pressed, sharing is already true when this runs, so the
                    // button cannot start a second handover.
                    next.Enabled = !sharing;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The "my" flag fills in the current user as recipient and also forces read-only on line
        /// 416.
        /// </summary>
        private async Task UpdateData()
        {
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                this.Plant = await db.LoadPlant(this.Intent.GetIntExtra(Parameters.PlantId, 0));

                if (this.Intent.GetBooleanExtra(Parameters.RecipientIsMyYesly, false))
                {
                    this.ShareInfo.RecipientEmail = LanviVex.Configuration.UserEmail;
                    this.ShareInfo.RecipientGivenName = LanviVex.Configuration.UserGivenName;
                    this.ShareInfo.RecipientLastName = LanviVex.Configuration.UserLastName;
                }
            }

            this.IsReadOnly = this.Intent.GetBooleanExtra(Parameters.RecipientIsMyYesly, false) || this.Intent.GetBooleanExtra(Parameters.RecipientIsReadOnly, false);
        }

        /// <summary>
        /// Called on every text change in the recipient fragment. The values are trimmed before
        /// they are stored, then UpdateUI decides again whether Next is enabled.
        /// </summary>
        public void UpdateShareRecipient(string email, string givenName, string lastName)
        {
            this.ShareInfo.RecipientGivenName = givenName.Trim();
            this.ShareInfo.RecipientLastName = lastName.Trim();
            this.ShareInfo.RecipientEmail = email.Trim();
            UpdateUI();
        }

        /// <summary>
        /// Stores the PIN untrimmed and re-runs UpdateUI, so the five-character check on the PIN
        /// step tracks each keystroke.
        /// </summary>
        public void UpdateSharePin(string pin)
        {
            this.ShareInfo.Pin = pin;
            UpdateUI();
        }

        /// <summary>
        /// Marks the share as having no PIN, stores the placeholder value that the PIN fragment
        /// shows as empty, and advances as if Next were pressed. It is called from the ask-PIN
        /// step, so HandleNextClick sees HasPin false there and goes straight to the summary.
        /// </summary>
        public void ExecutePinSkip()
        {
            this.ShareInfo.HasPin = false;
            this.ShareInfo.Pin = "00000";
            HandleNextClick(this, EventArgs.Empty);
        }

        /// <summary>
        /// Async void, so HandleNextClick continues before the handover ends. Because sharing is
        /// set before the first await, the UpdateUI call that follows in HandleNextClick already
        /// disables Finish. The activity closes only after HandoverPlant completes.
        /// </summary>
        private async void ExecuteShare()
        {
            sharing = true;
            this.ShareInfo.PlantHandle = Plant.Handle;
            using (var platform = new Platform(this))
                await LanviVex.HandoverPlant(platform, this.ShareInfo);
            this.Finish();            
        }

        /// <summary>
        /// Back from the summary returns to PIN entry when a PIN was chosen. After a skip, it sets
        /// HasPin to true again and returns to the ask-PIN step. Steps without a case, such as the
        /// recipient step, swap no fragment.
        /// </summary>
        private void HandlePrevClick(object sender, EventArgs e)
        {
            AndroidX.Fragment.App.Fragment fragment = null;
            switch (step)
            {
                case StepAskPin:
                    fragment = new PlantShareRecipientFragment();
                    this.step = StepRecipient;
                    break;
                case StepChoosePin:
                    fragment = new PlantShareAskPinFragment();
                    this.step = StepAskPin;
                    break;
                case StepSummary:
                    if (ShareInfo.HasPin)
                    {
                        fragment = new PlantShareChoosePinFragment();
                        this.step = StepChoosePin;
                    }
                    else
                    {
                        this.ShareInfo.HasPin = true;
                        fragment = new PlantShareAskPinFragment();
                        this.step = StepAskPin;
                    }
                    // Restores the Next label that the summary step changed to Finish; UpdateUI
                    // sets it again below.
                    this.next.SetText(Resource.String.next);
                    break;
                default:
                    break;
            }

            if (fragment != null)
            {
                this.SupportFragmentManager.BeginTransaction()
                    .Replace(Resource.Id.fragment_container, fragment, "STEP")
                    .Commit();
            }

            UpdateUI();
        }

        /// <summary>
        /// Forward order: recipient, then ask-PIN, then PIN entry only when HasPin is true, then
        /// summary. Next on the summary starts the handover instead of swapping a fragment.
        /// </summary>
        private void HandleNextClick(object sender, EventArgs e)
        {
            AndroidX.Fragment.App.Fragment fragment = null;
            switch (step)
            {
                case StepRecipient:
                    // Entering ask-PIN always starts with a PIN assumed; only the skip button
                    // clears it.
                    this.ShareInfo.HasPin = true;
                    fragment = new PlantShareAskPinFragment();
                    this.step = StepAskPin;
                    break;
                case StepAskPin:
                    if (this.ShareInfo.HasPin)
                    {
                        fragment = new PlantShareChoosePinFragment();
                        this.step = StepChoosePin;
                    }
                    else
                    {
                        fragment = new PlantShareSummaryFragment();
                        this.step = StepSummary;
                    }
                    break;
                case StepChoosePin:
                    fragment = new PlantShareSummaryFragment();
                    this.step = StepSummary;
                    break;
                case StepSummary:
                    ExecuteShare();
                    break;
                default:
                    break;
            }

            if (fragment != null)
            {
                // Replace keeps exactly one step fragment in the container, always under the same
                // tag.
                this.SupportFragmentManager.BeginTransaction()
                    .Replace(Resource.Id.fragment_container, fragment, "STEP")
                    .Commit();
            }

            UpdateUI();
        }
    }

    /// <summary>
    /// Edits the recipient's given name, last name and email, and reports each change to the host
    /// activity.
    /// </summary>
    public class PlantShareRecipientFragment : Fragment
    {
        EditText givenName;
        EditText lastName;
        EditText email;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.PlantShareStartFragment, container, false);

            this.givenName = view.FindViewById<EditText>(Resource.Id.given_name);
            this.lastName = view.FindViewById<EditText>(Resource.Id.last_name);
            this.email = view.FindViewById<EditText>(Resource.Id.email);
            // Runs before the watchers are attached in OnResume, so filling the fields from
            // ShareInfo does not send the same values back.
            Update();

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // The watchers live only between OnResume and OnPause, matching the removal there, so
            // a paused fragment does not push text into the activity.
            this.givenName.AfterTextChanged += HandleTextChanged;
            this.lastName.AfterTextChanged += HandleTextChanged;
            this.email.AfterTextChanged += HandleTextChanged;
        }

        public override void OnPause()
        {
            base.OnPause();
            this.givenName.AfterTextChanged -= HandleTextChanged;
            this.lastName.AfterTextChanged -= HandleTextChanged;
            this.email.AfterTextChanged -= HandleTextChanged;
        }

        /// <summary>
        /// Without a PlantShareActivity host or ShareInfo, the fields keep their text and stay
        /// editable.
        /// </summary>
        public void Update()
        {
            var isReadOnly = false;
            var activity = this.Activity as PlantShareActivity;
            if (activity != null && activity.ShareInfo != null)
            {
                this.givenName.Text = activity.ShareInfo.RecipientGivenName ?? "";
                this.lastName.Text = activity.ShareInfo.RecipientLastName ?? "";
                this.email.Text = activity.ShareInfo.RecipientEmail ?? "";
                isReadOnly = activity.IsReadOnly;
            }

            // Read-only is applied by blocking focus, clicks and long clicks on each field rather
            // than by disabling the views.
            this.email.Focusable = !isReadOnly;
            this.email.Clickable = !isReadOnly;
            this.email.LongClickable = !isReadOnly;

            this.givenName.Focusable = !isReadOnly;
            this.givenName.Clickable = !isReadOnly;
            this.givenName.LongClickable = !isReadOnly;

            this.lastName.Focusable = !isReadOnly;
            this.lastName.Clickable = !isReadOnly;
            this.lastName.LongClickable = !isReadOnly;
        }

        /// <summary>
        /// Sends all three fields together, whichever one changed.
        /// </summary>
        private void HandleTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            var activity = this.Activity as PlantShareActivity;
            if (activity != null)
            {
                activity.UpdateShareRecipient(this.email.Text, this.givenName.Text, this.lastName.Text);
            }
        }
    }

    /// <summary>
    /// Lets the user continue with a PIN through the activity's Next button, or skip it with the
    /// skip button.
    /// </summary>
    public class PlantShareAskPinFragment : Fragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.PlantShareAskPinFragment, container, false);

            var skip_btn = view.FindViewById<Button>(Resource.Id.skip_pin_btn);
            skip_btn.Click += HandleSkipClick;

            return view;
        }

        private void HandleSkipClick(object sender, EventArgs e)
        {
            // Without a PlantShareActivity host the skip does nothing.
            var activity = this.Activity as PlantShareActivity;
            if (activity != null)
            {
                activity.ExecutePinSkip();
            }
        }
    }

    public class PlantShareChoosePinFragment : Fragment
    {
        EditText pin;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.PlantSharePinFragment, container, false);

            this.pin = view.FindViewById<EditText>(Resource.Id.pin);
            // The watcher is attached before Update, so the text Update sets is reported through
            // UpdateSharePin, and ShareInfo.Pin follows what the field shows.
            this.pin.AfterTextChanged += HandleTextChanged;
            Update();

            return view;
        }

        public void Update()
        {
            var activity = this.Activity as PlantShareActivity;
            if (activity != null && activity.ShareInfo != null)
            {
                // A null, empty or placeholder PIN left by a skip shows an empty field, so the
                // user has to type a new one.
                if (string.IsNullOrEmpty(activity.ShareInfo.Pin) || activity.ShareInfo.Pin.Trim() == "00000")
                {
                    this.pin.Text = "";
                }
                else
                {
                    this.pin.Text = activity.ShareInfo.Pin;
                }
            }
        }

        private void HandleTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            var activity = this.Activity as PlantShareActivity;
            if (activity != null)
            {
                activity.UpdateSharePin(this.pin.Text);
            }
        }
    }

    /// <summary>
    /// Shows the recipient and PIN collected by the earlier steps before the share is finished.
    /// </summary>
    public class PlantShareSummaryFragment : Fragment
    {
        TextView pin;
        TextView fullname;
        TextView email;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.PlantShareSummaryFragment, container, false);

            this.fullname = view.FindViewById<TextView>(Resource.Id.fullname);
            this.email = view.FindViewById<TextView>(Resource.Id.email);
            this.pin = view.FindViewById<TextView>(Resource.Id.pin);
            Update();

            return view;
        }

        public void Update()
        {
            var activity = this.Activity as PlantShareActivity;
            if (activity != null && activity.ShareInfo != null)
            {
                // Joined with a single space, so an empty part leaves a leading or trailing space.
                this.fullname.Text = activity.ShareInfo.RecipientGivenName + " " + activity.ShareInfo.RecipientLastName;
                this.email.Text = activity.ShareInfo.RecipientEmail;
                // A skipped PIN shows the no-PIN string instead of the placeholder stored in Pin.
                if (activity.ShareInfo.HasPin)
                {
                    this.pin.Text = activity.ShareInfo.Pin;
                }
                else
                {
                    this.pin.SetText(Resource.String.recipient_no_pin);
                }
            }
        }
    }
}
