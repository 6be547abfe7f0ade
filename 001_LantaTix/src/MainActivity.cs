/*
 * Serves as the launcher screen: it sets up storage, starts a registration service when Google
 * Play services are present and links four tiles to their screens. It also shows either a login
 * header or a profile header. OnCreate wires click handlers once. OnResume calls UpdateUI, so the
 * header reflects the LanviVex login state again after returning from login or settings.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.OS;
using Android.Util;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.ConstraintLayout.Widget;
using LantaTix.Common;
using View = Android.Views.View;

namespace LantaTix
{
    [Activity(Label = "@string/app_name", Theme = "@style/LantaTix.Splash", LaunchMode = LaunchMode.SingleTop, MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "https", DataHost = "toolbox.example")]
    public class MainActivity : AppCompatActivity
    {
        private ConstraintLayout loggedHeader;
        private ConstraintLayout loginHeader;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Switches from the splash theme to the app theme. This must come before base.OnCreate
            // and SetContentView for the views to be inflated with it.
            SetTheme(Resource.Style.LantaTix);

            // Runs before base.OnCreate, so the cache and database are prepared before any other
            // setup in this activity.
            Platform.EnsureCacheExists(this);
            Platform.EnsureDatabaseExists(this);

            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.main);
            Title = Resources.GetString(Resource.String.main_title);

            // The service is started only when the Play services check succeeds. Otherwise the
            // check may show a toast, and the app continues without it.
            if (IsPlayServicesAvailable())
                StartService(new Intent(this, typeof(ToolboxRegistrationIntentService)));

            SetupUI();
        }


        protected override void OnResume()
        {
            base.OnResume();
            UpdateUI();
        }


        private void SetupUI()
        {
            FindViewById<ConstraintLayout>(Resource.Id.mainViewNews).Click += (sender, e) => StartActivity(typeof(NewsActivity));
            FindViewById<ConstraintLayout>(Resource.Id.mainViewProducts).Click += (sender, e) => StartActivity(typeof(ProductsActivity));
            FindViewById<ConstraintLayout>(Resource.Id.mainViewDevices).Click += (sender, e) => StartActivity(typeof(DevicesActivity));
            FindViewById<ConstraintLayout>(Resource.Id.mainViewSettings).Click += (sender, e) => StartActivity(typeof(SettingsActivity));

            loginHeader = FindViewById<ConstraintLayout>(Resource.Id.mainViewLoginPage);
            loggedHeader = FindViewById<ConstraintLayout>(Resource.Id.mainViewLoggedPage);

            // Only the login header gets a click handler; the logged-in header has none.
            loginHeader.Click += (sender, e) => StartActivity(typeof(RegisterSignInChooserActivity));
        }


        private void UpdateUI()
        {
            // The two headers are toggled as opposites, so exactly one is visible for a given
            // IsAuthenticated value.
            UXUtils.SetVisible(loginHeader, !LanviVex.IsAuthenticated);
            UXUtils.SetVisible(loggedHeader, LanviVex.IsAuthenticated);


            if (LanviVex.IsAuthenticated)
            {
                // When authenticated but Configuration or MobileToken is null, the logged header
                // is shown and its texts are left unchanged.
                if (LanviVex.Configuration != null)
                {
                    if (LanviVex.Configuration.MobileToken != null)
                    {
                        // show profile
                        Configuration configuration = LanviVex.Configuration;
                        TextView usernameText = loggedHeader.FindViewById<TextView>(Resource.Id.title);
                        TextView nameText = loggedHeader.FindViewById<TextView>(Resource.Id.cabTextName);
                        TextView sharingCodeText = loggedHeader.FindViewById<TextView>(Resource.Id.cabTextSharingCode);

                        // Missing parts concatenate as empty strings, so with no names this gives
                        // " ". The whitespace check then puts the email in the name line and hides
                        // the username line. With "Ann" and "Lee" the name line shows "Ann Lee"
                        // and the email goes below it.
                        string name = configuration.UserGivenName + " " + configuration.UserLastName;
                        if (string.IsNullOrWhiteSpace(name.Trim()))
                        {
                            UXUtils.SetVisible(usernameText, false);
                            nameText.Text = configuration.UserEmail;
                        }
                        else
                        {
                            nameText.Text = name;
                            usernameText.Text = configuration.UserEmail;
                            UXUtils.SetVisible(usernameText, true);
                        }

                        sharingCodeText.Text = string.Format(GetString(Resource.String.cab_sharing_code), configuration.UserSharingCode);
                    }
                }
            }
            else
            {
                TextView titleText = loginHeader.FindViewById<TextView>(Resource.Id.title);
                titleText.Text = GetString(Resource.String.tc_action_login);
            }
        }


        // Returns true only when the result is Success. For other results it shows the library's
        // error text as a toast when the user can resolve it, and returns false either way.
        private bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);

            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    Toast.MakeText(this, GoogleApiAvailability.Instance.GetErrorString(resultCode), ToastLength.Short).Show();

                return false;
            }

            return true;
        }
    }
}
