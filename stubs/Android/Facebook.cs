// Stands in for the Facebook SDK's login manager and callbacks.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace Xamarin.Facebook
{
	public interface ICallbackManager
	{
		bool OnActivityResult(int requestCode, int resultCode, Intent data);
	}

	public interface IFacebookCallback
	{
		void OnCancel();

		void OnError(FacebookException error);

		void OnSuccess(Java.Lang.Object result);
	}

	public class FacebookException : Exception
	{
		public FacebookException(string message) : base(message)
		{
		}
	}

	public static class CallbackManagerFactory
	{
		public static ICallbackManager Create() => new CallbackManager();
	}

	sealed class CallbackManager : Java.Lang.Object, ICallbackManager
	{
		internal IFacebookCallback Callback;

		public bool OnActivityResult(int requestCode, int resultCode, Intent data) => false;
	}

	public sealed class AccessToken : Java.Lang.Object
	{
		public string Token { get; internal set; }
	}
}

namespace Xamarin.Facebook.Login
{
	public sealed class LoginResult : Java.Lang.Object
	{
		public AccessToken AccessToken { get; internal set; }
	}

	public sealed class LoginManager : Java.Lang.Object
	{
		public static LoginManager Instance { get; } = new LoginManager();

		public void RegisterCallback(ICallbackManager callbackManager, IFacebookCallback callback) => ((CallbackManager)callbackManager).Callback = callback;

		public void UnregisterCallback(ICallbackManager callbackManager) => ((CallbackManager)callbackManager).Callback = null;

		public void LogInWithReadPermissions(Activity activity, ICollection<string> permissions) => Host.Phone.Print("INTENT: facebook login " + string.Join(",", permissions));
	}
}
