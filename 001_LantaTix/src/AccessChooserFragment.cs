/*
 * Presents a bottom sheet with three sign-in routes: email, Google and Facebook. Tapping email
 * dismisses the sheet and opens RegisterActivity. The Google route uses a GoogleApiClient built in
 * OnAttach; its result returns through OnActivityResult under request code 1 and goes to
 * HandleGoogleSignin. The Facebook route goes through LoginManager, and callbackManager turns the
 * returned activity result into calls on this fragment's IFacebookCallback methods. Both token
 * routes share the same ending: LanviVex checks the token, configurations are refreshed, a toast
 * is shown and the host activity finishes; on failure an error toast appears and the sheet is
 * dismissed.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Auth.Api;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Xamarin.Facebook;
using Xamarin.Facebook.Login;

using LantaTix.Common;
using Android.Content.PM;
using Android.Runtime;
using Google.Android.Material.BottomSheet;
using Object = Java.Lang.Object;

namespace LantaTix
{
	[Activity(Theme = "@style/LantaTix.Overlay", ScreenOrientation = ScreenOrientation.Portrait)]
	public class AccessChooserFragment : BottomSheetDialogFragment, IFacebookCallback
	{
		/// <summary>
		/// Tells the Google sign-in result apart in OnActivityResult; results under any other
		/// request code are handed to callbackManager for Facebook.
		/// </summary>
		private const int RESULT_GOOGLE_SIGNIN = 1;
		private GoogleApiClient googleApiClient;
		private ICallbackManager callbackManager;
		private View boxProgress;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.access_chooser_fragment, container, false);
			view.FindViewById<Button>(Resource.Id.buttonEmail).Click += HandleEmailClick;
			view.FindViewById<Button>(Resource.Id.buttonGoogle).Click += HandleGoogleClick;
			view.FindViewById<Button>(Resource.Id.buttonFacebook).Click += HandleFacebookClick;

			// Stays hidden until ShowProgress is called at the start of either token exchange;
			// nothing hides it again before the sheet is dismissed.
			boxProgress = view.FindViewById<ViewGroup>(Resource.Id.boxProgress);

			return view;
		}

		public override void OnAttach(Context context)
		{
			base.OnAttach(context);
			// The ID token requested here is the value HandleGoogleSignin later sends to
			// LanviVex.TryGoogleAuthentication.
			var googleSignInOptions = new GoogleSignInOptions.Builder(GoogleSignInOptions.DefaultSignIn)
			    .RequestEmail()
			    .RequestProfile()
			    .RequestIdToken(LanviVex.GoogleOAuthClientId)
			    .Build();
			// Auto-management ties the client to the host Activity; OnDetach pairs this with
			// StopAutoManage, so each attach builds a fresh client.
			googleApiClient = new GoogleApiClient.Builder(Activity)
			    .EnableAutoManage(Activity, HandleGoogleUnresolvedConnection)
			    .AddApi(Auth.GOOGLE_SIGN_IN_API, googleSignInOptions)
			    .Build();

			// The manager is created once and reused on every attach, but the callback is
			// registered again each time and unregistered in OnDetach.
			if (callbackManager == null)
			{
				callbackManager = CallbackManagerFactory.Create();
			}
			LoginManager.Instance.RegisterCallback(callbackManager, this);
		}

		public override void OnDetach()
		{
			googleApiClient.StopAutoManage(Activity);
			LoginManager.Instance.UnregisterCallback(callbackManager);
			base.OnDetach();
		}

		#region activity results

		/// <summary>
		/// Request code 1 means the Google sign-in intent. Any other result, such as the Facebook
		/// login screen's, is forwarded so that OnSuccess, OnCancel or OnError can run.
		/// </summary>
		public override async void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			if (requestCode == RESULT_GOOGLE_SIGNIN)
			{
				await HandleGoogleSignin(data);
			}
			else
			{
				callbackManager.OnActivityResult(requestCode, resultCode, data);
			}
		}

		#endregion

		private void ShowProgress()
		{
			boxProgress.Visibility = ViewStates.Visible;
		}

		#region email

		private void HandleEmailClick(object sender, EventArgs e)
		{
			Dismiss();
			Activity.StartActivity(typeof(RegisterActivity));
		}

		#endregion

		#region google

		private void HandleGoogleClick(object sender, EventArgs e)
		{
			var signInIntent = Auth.GoogleSignInApi.GetSignInIntent(googleApiClient);
			StartActivityForResult(signInIntent, RESULT_GOOGLE_SIGNIN);
		}

		private async Task HandleGoogleSignin(Intent data)
		{
			// Stays null when Google reports failure, and the null-conditional test below then
			// falls through to the error toast.
			ApiResult<Configuration> res = null;
			ShowProgress();
			using (var platform = new Platform(Activity))
			{
				var result = Auth.GoogleSignInApi.GetSignInResultFromIntent(data);
				if (result.IsSuccess)
				{
					res = await LanviVex.TryGoogleAuthentication(platform, result.SignInAccount.IdToken);
				}
				if (res?.IsSuccess ?? false)
				{
					// Configurations are pulled before the host activity finishes, so whatever
					// screen comes next sees the refreshed data.
					await LanviVex.UpdateConfigurationsFromCloud(platform);
					var message = string.Format(Resources.GetString(Resource.String.message_login_success), res.Data.UserLoginName);
					Toast.MakeText(Activity, message, ToastLength.Short).Show();
					Activity.Finish();
				}
				else
				{
					Toast.MakeText(Activity, Resources.GetString(Resource.String.message_login_error), ToastLength.Long).Show();
				}
			}
			// Runs after both the success and the failure branch, so the sheet always closes once
			// a Google result has been handled.
			Dismiss();
		}

		private void HandleGoogleUnresolvedConnection(ConnectionResult result) { }

		#endregion

		#region facebook

		private void HandleFacebookClick(object sender, EventArgs e)
		{
			// Facebook's outcome does not arrive here; it comes back later through
			// OnActivityResult and callbackManager.
			LoginManager.Instance.LogInWithReadPermissions(this, LanviVex.FacebookScopes);
		}

		/// <summary>
		/// Cancel and error only log. No progress is shown and the sheet stays open, so the user
		/// can pick another route.
		/// </summary>
		void IFacebookCallback.OnCancel()
		{
			Platform.Debug("ACCESS - Facebook CANCEL");
		}

		void IFacebookCallback.OnError(FacebookException error)
		{
			Platform.Debug("ACCESS - Facebook ERROR: " + error);
		}

		/// <summary>
		/// Follows the same path as the Google route, but sends the Facebook access token. The
		/// success check again treats a null result as a failure.
		/// </summary>
		async void IFacebookCallback.OnSuccess(Object obj)
		{
			ShowProgress();
			ApiResult<Configuration> res;
			using (var platform = new Platform(Activity))
			{
				var result = (LoginResult)obj;
				res = await LanviVex.TryFacebookAuthentication(platform, result.AccessToken.Token);
				if (res?.IsSuccess ?? false)
				{
					await LanviVex.UpdateConfigurationsFromCloud(platform);
					var message = string.Format(Resources.GetString(Resource.String.message_login_success), res.Data.UserLoginName);
					Toast.MakeText(Activity, message, ToastLength.Short).Show();
					Activity.Finish();
				}
				else
				{
					Toast.MakeText(Activity, Resources.GetString(Resource.String.message_login_error), ToastLength.Long).Show();
				}
			}
			Dismiss();
		}

		#endregion
	}
}
