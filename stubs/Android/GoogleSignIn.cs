// Stands in for Google sign-in in Play Services: the API client, the sign-in options, and the sign-in answering the phone's account with the id token "google:<email>".
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using AndroidX.Fragment.App;

namespace Android.Gms.Common.Apis
{
	public sealed class Api : Java.Lang.Object
	{
	}

	/// <summary>The stand-in is connected as soon as it is built, so no connection failure is ever reported.</summary>
	public sealed class GoogleApiClient : Java.Lang.Object
	{
		/// <summary>
		/// This does nothing in this stub, while Play Services stops managing the client with the
		/// activity and disconnects it.
		/// </summary>
		public void StopAutoManage(FragmentActivity activity)
		{
		}

		public sealed class Builder : Java.Lang.Object
		{
			public Builder(Context context)
			{
			}

			public Builder EnableAutoManage(FragmentActivity activity, Action<ConnectionResult> unresolvedConnectionFailed) => this;

			public Builder AddApi(Api api, GoogleSignInOptions options) => this;

			public GoogleApiClient Build() => new GoogleApiClient();
		}
	}
}

namespace Android.Gms.Auth.Api
{
	public static class Auth
	{
		public static readonly Common.Apis.Api GOOGLE_SIGN_IN_API = new Common.Apis.Api();

		public static readonly GoogleSignInApi GoogleSignInApi = new GoogleSignInApi();
	}
}

namespace Android.Gms.Auth.Api.SignIn
{
	public sealed class GoogleSignInOptions : Java.Lang.Object
	{
		public static readonly GoogleSignInOptions DefaultSignIn = new GoogleSignInOptions();

		public sealed class Builder : Java.Lang.Object
		{
			public Builder(GoogleSignInOptions options)
			{
			}

			public Builder RequestEmail() => this;

			public Builder RequestProfile() => this;

			/// <summary>
			/// The requested options are ignored, and the result carries only an id token, while
			/// Play Services also gives the email and profile when they are requested.
			/// </summary>
			public Builder RequestIdToken(string serverClientId) => this;

			public GoogleSignInOptions Build() => new GoogleSignInOptions();
		}
	}

	public sealed class GoogleSignInApi : Java.Lang.Object
	{
		public Intent GetSignInIntent(GoogleApiClient client) => new Intent(Application.Context, typeof(Host.AccountPickerActivity)).PutExtra(Host.AccountPickerActivity.ExtraTitle, "Choose an account");

		public GoogleSignInResult GetSignInResultFromIntent(Intent data)
		{
			var email = data?.GetStringExtra(Host.AccountPickerActivity.ExtraEmail);
			return new GoogleSignInResult { SignInAccount = email == null ? null : new GoogleSignInAccount { IdToken = "google:" + email } };
		}

		public Task SignOut(GoogleApiClient client) => Task.CompletedTask;
	}

	public sealed class GoogleSignInResult : Java.Lang.Object
	{
		public GoogleSignInAccount SignInAccount { get; internal set; }

		public bool IsSuccess => SignInAccount != null;
	}

	public sealed class GoogleSignInAccount : Java.Lang.Object
	{
		public string IdToken { get; internal set; }
	}
}
