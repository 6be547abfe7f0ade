/*
 * Screen that signs the user out. The logout button awaits the app's own logout, then a Google
 * sign-out, and then returns to MainActivity. Cancel and the toolbar home button just close the
 * screen. OnCreate must run first, because it builds the Google API client that the logout handler
 * signs out through.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Auth.Api;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common.Apis;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using Square.Picasso;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using LantaTix.Common;

namespace LantaTix
{
	[Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/LantaTix")]
	public class LogoutActivity : AppCompatActivity
	{
		GoogleApiClient googleApiClient;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.LogoutActivity);
			Title = Resources.GetString(Resource.String.loginLogout);

			var toolbar = FindViewById<Toolbar>(Resource.Id.nfc_toolbar);
			UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);

			FindViewById<Button>(Resource.Id.btnLogout).Click += HandleLogoutClick;
			FindViewById<Button>(Resource.Id.btnCancel).Click += HandleCancelClick;

			// The sign-in options request email, profile and an ID token for the app's OAuth
			// client ID, and are handed to the API client below.
			var googleSignInOptions = new GoogleSignInOptions.Builder(GoogleSignInOptions.DefaultSignIn)
											.RequestEmail()
											.RequestProfile()
											.RequestIdToken(LanviVex.GoogleOAuthClientId)
											.Build();

			// EnableAutoManage ties the client's connect and disconnect to this activity's
			// lifecycle, so no manual Connect call is made here.
			googleApiClient = new GoogleApiClient.Builder(this)
					.EnableAutoManage(this, HandleGoogleUnresolvedConnection)
					.AddApi(Android.Gms.Auth.Api.Auth.GOOGLE_SIGN_IN_API, googleSignInOptions)
					.Build();
		}
		
		void HandleGoogleUnresolvedConnection(Android.Gms.Common.ConnectionResult obj)
		{
			
		}
		
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// The up arrow enabled by SetToolbarAsDefaultSupportActionBar reports the Home id;
			// here it simply closes this screen.
			if (item.ItemId == Android.Resource.Id.Home)
			{
				Finish();
				return true;
			}

			return base.OnOptionsItemSelected(item);
		}
		
		async void HandleLogoutClick(object sender, EventArgs e)
		{
			// Both sign-outs run while the platform object is alive. It is disposed only after the
			// Google sign-out finishes, and only then is MainActivity started.
			using (var platform = new Platform(this))
			{
				await LanviVex.Logout(platform);

				await Android.Gms.Auth.Api.Auth.GoogleSignInApi.SignOut(googleApiClient);
			}

			var intent = new Intent(this, typeof(MainActivity));
			// If MainActivity is already in the task, ClearTop removes the activities stacked
			// above it, including this one.
			intent.AddFlags(ActivityFlags.ClearTop);
			StartActivity(intent);
		}

		void HandleCancelClick(object sender, EventArgs e)
		{
			Finish();
		}
	}
}
