/*
 * Collects a new account's name, email and password, and lets the user submit only while the
 * privacy-conditions checkbox is ticked. The checkbox label comes from a string resource in which
 * one braced span becomes a coloured, tappable link to the privacy policy screen. Submitting
 * builds a Configuration from the fields and sends it through LanviVex.TryRegister with a
 * short-lived Platform. It then either toasts an error and stays open, or toasts a success message
 * and closes.
 */
using System;
using Android.OS;
using Android.App;
using Android.Views;
using Android.Text;
using Android.Widget;
using Android.Text.Style;
using Android.Text.Method;

using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;

// Other Resources
using LantaTix.Common;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", 
    ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait,
    WindowSoftInputMode = SoftInput.AdjustResize | SoftInput.StateHidden)]
    public class RegisterActivity : AppCompatActivity
    {
        private Button registerButton;

        ///<inheritdoc/>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_register);

            this.Title = Resources.GetString(Resource.String.register_title);

            // After setting the new layout, let's add the support toolbar
            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, this.Title);

            string text = Resources.GetString(Resource.String.general_privacy_conditions);
            // The resource must contain a '{' before a '}', and only the last such pair is used.
            // For "Accept the {privacy policy}." linkStart is 11 and linkEnd is 26, so the link is
            // the 14 characters "privacy policy".
            int linkStart = text.LastIndexOf('{');
            int linkEnd = text.LastIndexOf('}');
            string link = text.Substring(linkStart + 1, linkEnd - linkStart - 1);

            // The braced span is removed and the bare link text is inserted at the same index,
            // giving "Accept the privacy policy." with the link at 11 to 25.
            SpannableString clickableTextContent = new SpannableString(text.Remove(linkStart, linkEnd - linkStart + 1).Insert(linkStart, link));
            clickableTextContent.SetSpan(
                new ForegroundColorSpan(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.text_link))),
                linkStart, linkStart + link.Length, SpanTypes.ExclusiveExclusive);
            // The colour span and the click span cover the same range, so exactly the visible link
            // text is tappable.
            clickableTextContent.SetSpan(UXUtils.CreateClickableSpan((View widget) => 
                { StartActivity(typeof(PrivacyPolicyActivity)); }),
                linkStart, linkStart + link.Length, SpanTypes.ExclusiveExclusive);
                
            CheckBox policy = FindViewById<CheckBox>(Resource.Id.checkbox_policy);
            policy.TextFormatted = clickableTextContent;
            // Without LinkMovementMethod the clickable span would not receive taps.
            policy.MovementMethod = LinkMovementMethod.Instance;
            policy.CheckedChange += new EventHandler<CompoundButton.CheckedChangeEventArgs>(Intro_CheckedChange);
            
            registerButton = FindViewById<Button>(Resource.Id.registerButton);
            registerButton.Click += HandleRegisterClick;
            // The initial button state follows the checkbox, so the button starts disabled unless
            // the box is already checked.
            registerButton.Enabled = policy.Checked;
            SetRegisterButtonColor(policy.Checked);
        }

        ///<summary>Privacy checker click event.</summary>
        private void Intro_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // Enabled state and colour are always updated together so they never disagree.
            registerButton.Enabled = e.IsChecked;
            SetRegisterButtonColor(e.IsChecked);
        }

        ///<summary>Change register button color.</summary>
        private void SetRegisterButtonColor(bool active)
        {
            // The primary colour marks the enabled state, and the disabled-control colour marks
            // the disabled one.
            registerButton.SetBackgroundColor(this.Resources.GetColor(active ? Resource.Color.colorPrimary : Resource.Color.colorControlDisabled));
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Home is the toolbar's up arrow; finishing returns to the login screen.
            if (item.ItemId == Android.Resource.Id.Home) // Back button
            {
                Finish();
                return true;
            }
            else
            {
                return base.OnOptionsItemSelected(item);
            }
        }

        ///<summary> Handles register click method.</summary>
        private async void HandleRegisterClick(object sender, EventArgs e)
        {
            ApiResult<Configuration> res = null;
            string password = this.FindViewById<EditText>(Resource.Id.passwordEdit).Text;
            // The email field is read twice, so the login name and the email are always the same
            // value.
            var userData = new Configuration {
                UserLoginName = this.FindViewById<EditText>(Resource.Id.emailEdit).Text,
                UserGivenName = this.FindViewById<EditText>(Resource.Id.givenEdit).Text,
                UserLastName = this.FindViewById<EditText>(Resource.Id.familyEdit).Text,
                UserEmail = this.FindViewById<EditText>(Resource.Id.emailEdit).Text
            };
            using (var platform = new Platform(this))
            {
                // The password is passed separately from the Configuration, and the Platform is
                // disposed once the call returns.
                res = await LanviVex.TryRegister(platform, userData.UserEmail, password, userData);
            }
            // A null result and a failed one both show the generic cloud-access message and leave
            // the form filled for a retry.
            if (res == null || !res.IsSuccess) {
                Toast.MakeText(this, Resources.GetString(Resource.String.error_help_cloud_access), ToastLength.Long).Show();
            }
            else
            {
                // On success the entered email is inserted into the message before the screen
                // closes.
                string messageText = string.Format(Resources.GetString(Resource.String.register_success), userData.UserEmail);
                Toast.MakeText(this, messageText, ToastLength.Long).Show();
                Finish();
            }
        }
    }
}
