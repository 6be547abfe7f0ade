// Stands in for Facebook login: the login manager, callback managers, and the login answering the phone's account with the access token "facebook:<email>".
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Xamarin.Facebook.Login;

namespace Xamarin.Facebook
{
	public interface IFacebookCallback
	{
		void OnCancel();

		void OnError(FacebookException error);

		void OnSuccess(Java.Lang.Object result);
	}

	public interface ICallbackManager
	{
		bool OnActivityResult(int requestCode, int resultCode, Intent data);
	}

	public static class CallbackManagerFactory
	{
		public static ICallbackManager Create() => new CallbackManager();
	}

	/// <summary>Hands the login activity's result to the callback registered for it.</summary>
	sealed class CallbackManager : Java.Lang.Object, ICallbackManager
	{
		internal IFacebookCallback Login;

		public bool OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			if (requestCode != LoginManager.RequestCode || Login == null)
				return false;
			var email = data?.GetStringExtra(Host.AccountPickerActivity.ExtraEmail);
			// Any result other than OK with an email, failures included, goes to OnCancel; unlike
			// the Facebook SDK, this stub never calls OnError.
			if (resultCode == (int)Result.Ok && email != null)
				Login.OnSuccess(new LoginResult { AccessToken = new AccessToken { Token = "facebook:" + email } });
			else
				Login.OnCancel();
			return true;
		}
	}

	public class FacebookException : Exception
	{
	}

	public sealed class AccessToken : Java.Lang.Object
	{
		public string Token { get; internal set; }
	}
}

namespace Xamarin.Facebook.Login
{
	public sealed class LoginManager : Java.Lang.Object
	{
		internal const int RequestCode = 0x0fb0;

		public static LoginManager Instance { get; } = new LoginManager();

		public void RegisterCallback(ICallbackManager callbackManager, IFacebookCallback callback) => ((CallbackManager)callbackManager).Login = callback;

		public void UnregisterCallback(ICallbackManager callbackManager) => ((CallbackManager)callbackManager).Login = null;

		/// <summary>
		/// The permissions are ignored in this stub, while the Facebook SDK asks the user for them.
		/// </summary>
		public void LogInWithReadPermissions(Activity activity, IList<string> permissions) => activity.StartActivityForResult(Picker(activity), RequestCode);

		public void LogInWithReadPermissions(AndroidX.Fragment.App.Fragment fragment, IList<string> permissions) => fragment.StartActivityForResult(Picker(fragment.Activity), RequestCode);

		static Intent Picker(Context context) => new Intent(context, typeof(Host.AccountPickerActivity)).PutExtra(Host.AccountPickerActivity.ExtraTitle, "Log in with Facebook");
	}

	public sealed class LoginResult : Java.Lang.Object
	{
		public AccessToken AccessToken { get; internal set; }
	}
}
