// Stands in for Google Play Services: availability (always Success), Google sign-in, GCM instance ids and listeners, and notifications.
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Gms.Common
{
	public class ConnectionResult : Java.Lang.Object
	{
		public const int Success = 0;
	}

	public class GoogleApiAvailability : Java.Lang.Object
	{
		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

		public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;

		public bool IsUserResolvableError(int errorCode) => false;

		public string GetErrorString(int errorCode) => "Google Play services error " + errorCode;

		public Dialog GetErrorDialog(Activity activity, int errorCode, int requestCode) => new Dialog(activity);
	}
}

namespace Android.Gms.Common.Apis
{
	public class GoogleApiClient : Java.Lang.Object
	{
		public void StopAutoManage(AndroidX.Fragment.App.FragmentActivity lifecycleActivity)
		{
		}

		public class Builder : Java.Lang.Object
		{
			public Builder(Context context)
			{
			}

			public Builder EnableAutoManage(AndroidX.Fragment.App.FragmentActivity fragmentActivity, Action<Common.ConnectionResult> unresolvedConnectionFailedListener) => this;

			public Builder AddApi(Api api, Auth.Api.SignIn.GoogleSignInOptions options) => this;

			public GoogleApiClient Build() => new GoogleApiClient();
		}
	}

	public sealed class Api : Java.Lang.Object
	{
	}
}

namespace Android.Gms.Auth.Api
{
	public static class Auth
	{
		public static readonly Common.Apis.Api GOOGLE_SIGN_IN_API = new Common.Apis.Api();

		public static SignIn.GoogleSignInApi GoogleSignInApi { get; } = new SignIn.GoogleSignInApi();
	}
}

namespace Android.Gms.Auth.Api.SignIn
{
	public sealed class GoogleSignInApi : Java.Lang.Object
	{
		internal const string Action = "com.google.android.gms.auth.GOOGLE_SIGN_IN";

		public Intent GetSignInIntent(Common.Apis.GoogleApiClient client) => new Intent(Action);

		public GoogleSignInResult GetSignInResultFromIntent(Intent data) => new GoogleSignInResult();

		public Task SignOut(Common.Apis.GoogleApiClient client) => Task.CompletedTask;
	}

	public class GoogleSignInResult : Java.Lang.Object
	{
		public bool IsSuccess => SignInAccount != null;

		public GoogleSignInAccount SignInAccount { get; internal set; }
	}

	public class GoogleSignInAccount : Java.Lang.Object
	{
		public string IdToken { get; internal set; }
	}

	public class GoogleSignInOptions : Java.Lang.Object
	{
		public static readonly GoogleSignInOptions DefaultSignIn = new GoogleSignInOptions();

		public class Builder : Java.Lang.Object
		{
			public Builder(GoogleSignInOptions options)
			{
			}

			public Builder RequestEmail() => this;

			public Builder RequestProfile() => this;

			public Builder RequestIdToken(string serverClientId) => this;

			public GoogleSignInOptions Build() => new GoogleSignInOptions();
		}
	}
}

namespace Android.Gms.Iid
{
	public class InstanceID : Java.Lang.Object
	{
		public static InstanceID GetInstance(Context context) => new InstanceID();

		public string GetToken(string authorizedEntity, string scope, Bundle extras) => "gcm-" + Guid.NewGuid().ToString("N");
	}

	public abstract class InstanceIDListenerService : Service
	{
		public override IBinder OnBind(Intent intent) => null;

		public virtual void OnTokenRefresh()
		{
		}
	}
}

namespace Android.Gms.Gcm
{
	public static class GoogleCloudMessaging
	{
		public const string InstanceIdScope = "GCM";
	}

	public abstract class GcmListenerService : Service
	{
		public override IBinder OnBind(Intent intent) => null;

		public virtual void OnMessageReceived(string from, Bundle data)
		{
		}
	}
}

namespace Android.App
{
	public sealed class PendingIntent : Java.Lang.Object
	{
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent { Intent = new Intent(intent) };

		internal Intent Intent { get; private set; }
	}

	[Flags]
	public enum PendingIntentFlags
	{
		OneShot = 0x40000000,
	}

	public class Notification : Java.Lang.Object
	{
		internal string Title, Text;

		public class BigTextStyle : Java.Lang.Object
		{
			public BigTextStyle BigText(string text) => this;
		}

		public class Builder : Java.Lang.Object
		{
			readonly Notification notification = new Notification();

			public Builder(Context context)
			{
			}

			public Builder SetSmallIcon(int icon) => this;

			public Builder SetLargeIcon(Graphics.Bitmap icon) => this;

			public Builder SetContentTitle(string title)
			{
				notification.Title = title;
				return this;
			}

			public Builder SetContentText(string text)
			{
				notification.Text = text;
				return this;
			}

			public Builder SetStyle(BigTextStyle style) => this;

			public Builder SetAutoCancel(bool autoCancel) => this;

			public Builder SetContentIntent(PendingIntent intent) => this;

			public Notification Build() => notification;
		}
	}

	public class NotificationManager : Java.Lang.Object
	{
		public void Notify(int id, Notification notification) => Host.Phone.Print("NOTIFICATION: " + notification.Title + ": " + notification.Text);
	}
}
