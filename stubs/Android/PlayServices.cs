// Stands in for Google Play Services: availability (always Success).
using Android.App;
using Android.Content;

namespace Android.Gms.Common
{
	public class ConnectionResult : Java.Lang.Object
	{
		public const int Success = 0;
	}

	public class GoogleApiAvailability : Java.Lang.Object
	{
		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

		/// <summary>
		/// This always reports Success here, whatever the device has.
		/// </summary>
		public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;

		public bool IsUserResolvableError(int errorCode) => false;

		public string GetErrorString(int errorCode) => "Google Play services error " + errorCode;

		public Dialog GetErrorDialog(Activity activity, int errorCode, int requestCode) => new Dialog(activity);
	}
}
