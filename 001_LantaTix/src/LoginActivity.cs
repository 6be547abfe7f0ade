/*
 * Presents a sign-in screen that offers username/password, Google and Facebook login, and closes
 * itself once any of them succeeds. OnCreate wires the buttons, builds the Google client and
 * registers this activity as the Facebook callback, so both external providers report back through
 * OnActivityResult. The Google request code is handled here; every other code goes to the Facebook
 * callback manager, which then calls OnSuccess, OnCancel or OnError. Each successful path shows
 * the busy indicator, authenticates through LanviVex with a short-lived Platform, refreshes
 * configurations from the cloud, toasts a welcome and finishes. Failures hide the indicator and
 * toast an error instead.
 */
using System;
using System.Threading.Tasks;

using Android.OS;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

using AndroidX.AppCompat.Widget;

using Xamarin.Facebook;
using Xamarin.Facebook.Login;

using Android.Gms.Auth.Api;
using Android.Gms.Common.Apis;
using Android.Gms.Auth.Api.SignIn;

// Other Resources
using LantaTix.Common;

namespace LantaTix
{
    /// <summary>
    /// Locked to portrait; the soft keyboard starts hidden and the window resizes around it, so the
    /// login fields stay reachable while typing.
    /// </summary>
    [Activity(Theme = "@style/LantaTix", 
    ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait,
    WindowSoftInputMode = SoftInput.AdjustResize | SoftInput.StateHidden)]       
    public class LoginActivity : BaseActivity, IFacebookCallback
    {
        // Request code for Google Signin
        const int RESULT_GOOGLE_SIGNIN = 1;
        // Google APi Client for Google+ accounts
        private GoogleApiClient googleApiClient;
        // Facebook callback management
        private ICallbackManager callbackManager = null;

        ///<inheritdoc/>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_login);

            this.Title = Resources.GetString(Resource.String.login_title);
            
            // After setting the new layout, let's add the support toolbar
            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, this.Title);
            
            // Event handlers
            this.FindViewById<Button>(Resource.Id.loginButton).Click += HandleLoginClick;
            // The forgot, Google and Facebook buttons each get a named handler, while register
            // only opens the registration screen and leaves this activity on the back stack.
            this.FindViewById<Button>(Resource.Id.forgotButton).Click += HandleForgotClick;
            this.FindViewById<Button>(Resource.Id.googleButton).Click += HandleGoogleClick;
            this.FindViewById<Button>(Resource.Id.facebookButton).Click += HandleFacebookClick;
            this.FindViewById<Button>(Resource.Id.registerButton).Click += (sender, e) => {
                StartActivity(typeof(RegisterActivity));
            };
            
            // Login with Google+
            var gso = new GoogleSignInOptions.Builder(GoogleSignInOptions.DefaultSignIn).RequestEmail().RequestProfile().RequestIdToken(LanviVex.GoogleOAuthClientId).Build();
            // EnableAutoManage ties the client's connection to this activity's lifecycle, and
            // connection failures go to HandleGoogleUnresolvedConnection. The ID token requested
            // above is what HandleGoogleSignin later sends on.
            googleApiClient = new GoogleApiClient.Builder(this).EnableAutoManage(this, HandleGoogleUnresolvedConnection).AddApi(Auth.GOOGLE_SIGN_IN_API, gso).Build();

            // Login with Facebook
            if(callbackManager == null) {
                // The field starts out null, so this creates one callback manager per activity
                // instance; OnActivityResult relies on it being set.
                callbackManager = CallbackManagerFactory.Create(); 
            }
            // Registers this activity as the IFacebookCallback, but results reach it only when
            // OnActivityResult forwards them to callbackManager.
            LoginManager.Instance.RegisterCallback(callbackManager, this);
            
            // Populate the user interface
            SetupUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Home is the toolbar's up arrow; finishing returns to the previous screen.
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
        
        ///<inheritdoc/>
        protected async override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // A request code of 1 means the Google sign-in intent started by HandleGoogleClick.
            if (requestCode == RESULT_GOOGLE_SIGNIN) { // Google login
                await this.HandleGoogleSignin(data);
            }
            else // Facebook login
            {
                // Any other request code is assumed to belong to Facebook; the manager decides
                // whether the result is its own and calls the matching IFacebookCallback method.
                callbackManager.OnActivityResult(requestCode, (int) resultCode, data);
            }
        }

        ///<summary> Handles the Local Login and evaluates the result.</summary>
        private async void HandleLoginClick(object sender, EventArgs e)
        {
            // The indicator is shown before the fields are read, and it stays visible on success
            // because the activity finishes.
            ShowBusy(); // Show the busy indicator while querying the cloud
            string username = this.FindViewById<EditText>(Resource.Id.usernameEdit).Text;
            string password = this.FindViewById<EditText>(Resource.Id.passwordEdit).Text;
            // The Platform wraps this activity as its context and is disposed only after both
            // awaited cloud calls complete.
            using (var platform = new Platform(this))
            {
                var res = await LanviVex.TryPasswordAuthentication(platform, username, password);
                // A null result and a failed result are treated alike.
                if (res == null || !res.IsSuccess) {
                    HideBusy(); // Hide the busy indicator
                    // Only the "UNAUTHORIZED" result code means wrong credentials; any other
                    // failure, including a null result, gets the generic cloud-access message.
                    if (res?.ResultCode == "UNAUTHORIZED") {
                        Toast.MakeText(this, Resources.GetString(Resource.String.incorrect_user_password), ToastLength.Long).Show();
                    } else {
                        Toast.MakeText(this, Resources.GetString(Resource.String.error_help_cloud_access), ToastLength.Long).Show();
                    }
                    // Returning here skips the configuration refresh and Finish, so the user can
                    // correct the fields and retry.
                    return;
                }
                // Configurations are refreshed before the welcome toast and Finish, so the next
                // screen sees the logged-in user's settings.
                await LanviVex.UpdateConfigurationsFromCloud(platform);
                var welcome = string.Format(Resources.GetString(Resource.String.login_welcome_message), res.Data.UserLoginName);
                Toast.MakeText(this, welcome, ToastLength.Short).Show();
                Finish();
            }
        }

        ///<summary> Handles the click event for password forgotten.</summary>
        private void HandleForgotClick(object sender, EventArgs e)
        {
            StartActivity(typeof(ForgotPasswordActivity));
        }

        ///<summary> Starts the login flow for Google+ authentication.</summary>
        private void HandleGoogleClick(object sender, EventArgs e)
        {
            var signInIntent = Auth.GoogleSignInApi.GetSignInIntent(googleApiClient);
            // The result comes back through OnActivityResult with this request code.
            this.StartActivityForResult(signInIntent, RESULT_GOOGLE_SIGNIN);
        }

        ///<summary> Processes the Google+ login and evaluates the result.</summary>
        private async Task HandleGoogleSignin(Intent data)
        {
            // res stays null when Google itself reports failure, for example on cancellation,
            // which sends the flow to the error branch.
            ApiResult<Configuration> res = null;
            ShowBusy(); // Show the busy indicator while querying the cloud
            using (var platform = new Platform(this))
            {
                var result = Auth.GoogleSignInApi.GetSignInResultFromIntent(data);
                if (result.IsSuccess) {
                    // The Google ID token requested in OnCreate is exchanged with the cloud for
                    // the user's configuration.
                    res = await LanviVex.TryGoogleAuthentication(platform, result.SignInAccount.IdToken);
                }
                if (res != null && res.IsSuccess) { // If the login was successful
                    await LanviVex.UpdateConfigurationsFromCloud(platform);
                    var welcome = string.Format(Resources.GetString(Resource.String.login_welcome_message), res.Data.UserLoginName);
                    Toast.MakeText(this, welcome, ToastLength.Short).Show();
                    Finish();
                }
                else // Error!!!
                {
                    HideBusy(); // Hide the busy indicator
                    Toast.MakeText(this, Resources.GetString(Resource.String.error_help_cloud_access), ToastLength.Long).Show();
                }
            }
        }

        ///<summary> Processes Unresolved connection for Google Login.</summary>
        private void HandleGoogleUnresolvedConnection(Android.Gms.Common.ConnectionResult result) 
        {
        }

        ///<summary> Starts the login flow for facebook authentication.</summary>
        private void HandleFacebookClick(object sender, EventArgs e)
        {
            // Opens the Facebook login flow with LanviVex.FacebookScopes; its outcome arrives
            // through OnActivityResult, then callbackManager, then one of the IFacebookCallback
            // methods below.
            LoginManager.Instance.LogInWithReadPermissions(this, LanviVex.FacebookScopes);
        }

        ///<summary> Handles Facebook login cancelations.</summary>
        void IFacebookCallback.OnCancel()
        {
            // No busy indicator is shown before OnSuccess, so cancel and error have none to hide.
            Platform.Debug("ACCESS - Facebook CANCEL");
        }

        ///<summary> Handles Facebook login errors.</summary>
        void IFacebookCallback.OnError(FacebookException error)
        {
            Platform.Debug("ACCESS - Facebook ERROR: " + error);
            Toast.MakeText(this, Resources.GetString(Resource.String.error_help_cloud_access), ToastLength.Long).Show();
        }

        ///<summary> Handles Facebook login results and validates them.</summary>
        async void IFacebookCallback.OnSuccess(Java.Lang.Object obj)
        {
            ShowBusy(); // Show the busy indicator while querying the cloud
            using (var platform = new Platform(this))
            {
                // The result object is cast to LoginResult, and its access token string is sent to
                // the cloud for authentication.
                var res = await LanviVex.TryFacebookAuthentication(platform, ((LoginResult)obj).AccessToken.Token);
                if (res != null && res.IsSuccess) { // If the login was successful
                    await LanviVex.UpdateConfigurationsFromCloud(platform);
                    var welcome = string.Format(Resources.GetString(Resource.String.login_welcome_message), res.Data.UserLoginName);
                    Toast.MakeText(this, welcome, ToastLength.Short).Show();
                    Finish();
                }
                else // Error!!!
                {
                    HideBusy(); // Hide the busy indicator
                    Toast.MakeText(this, Resources.GetString(Resource.String.error_help_cloud_access), ToastLength.Long).Show();
                }
            }
        }

    }
}
