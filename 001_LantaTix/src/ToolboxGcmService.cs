/*
 * Handles Google Cloud Messaging for the app. A token refresh starts the registration service,
 * which fetches an instance ID token and sends it through LanviVex.UpdateGcmToken. Each incoming
 * message is shown as a notification that opens the message's link.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Gms.Gcm;
using Android.Gms.Iid;
using Android.Net;

namespace LantaTix
{
	[Service (Exported = false)]
	class ToolboxRegistrationIntentService : IntentService
	{
		/// <summary>
		/// Static, so token fetches from all instances of this service run one at a time.
		/// </summary>
		static readonly object locker = new object ();

		public ToolboxRegistrationIntentService () : base ("GcmRegistrationIntentService") { }

		protected override void OnHandleIntent (Intent intent)
		{
			try {
				lock (locker) {
					var instanceId = InstanceID.GetInstance (this);
					var token = instanceId.GetToken ("YOUR_GCM_SENDER_ID", GoogleCloudMessaging.InstanceIdScope, null);
					SendRegistrationToAppServer (token);
				}
			} catch (Exception e) {
				Platform.Error ("Exception while trying to acquire GCM token:\n" + e);
			}
		}

		/// <summary>
		/// This is async void, so it catches the upload's exceptions itself; the lock is released
		/// before the upload finishes.
		/// </summary>
		async void SendRegistrationToAppServer (string token)
		{
			try {
				using (new Platform (this)) {
					await Common.LanviVex.UpdateGcmToken (token);
				}
			} catch (Exception e) {
				Platform.Error ("Exception while trying to send GCM token:\n" + e);
			}
		}
	}

	[Service (Exported = false), IntentFilter (new [] { "com.google.android.gms.iid.InstanceID" })]
	class ToolboxInstanceIDListenerService : InstanceIDListenerService
	{
		// Called when the instance ID token changes. Registration is redone by the intent service
		// on its worker thread.
		public override void OnTokenRefresh ()
		{
			var intent = new Intent (this, typeof (ToolboxRegistrationIntentService));
			StartService (intent);
		}
	}


	[Service (Exported = false), IntentFilter (new [] { "com.google.android.c2dm.intent.RECEIVE" })]
	public class ToolboxGcmListenerService : GcmListenerService
	{
		public override void OnMessageReceived (string from, Bundle data)
		{
			// Reads the payload keys link, title, message and id. OneShot lets the pending intent
			// fire only once.
			var intent = new Intent (Intent.ActionView, Android.Net.Uri.Parse (data.GetString ("link")));
			intent.AddFlags (ActivityFlags.ClearTop);
			var pendingIntent = PendingIntent.GetActivity (this, 0, intent, PendingIntentFlags.OneShot);

			var bigTextStyle = new Notification.BigTextStyle ();
			bigTextStyle.BigText (data.GetString ("message"));
			var notificationBuilder = new Notification.Builder (this)
					.SetSmallIcon (Resource.Drawable.notification_small)
					.SetLargeIcon (Android.Graphics.BitmapFactory.DecodeResource (Resources, Resource.Drawable.notification))
					.SetContentTitle (data.GetString ("title"))
					.SetContentText (data.GetString ("message"))
					.SetStyle (bigTextStyle)
					.SetAutoCancel (true)
					.SetContentIntent (pendingIntent);

			var notificationManager = (NotificationManager)GetSystemService (NotificationService);
			int id;
			// A missing or non-numeric id leaves id at 0. All such messages then share
			// notification 0, and each one replaces the previous one.
			int.TryParse (data.GetString ("id"), out id);
			notificationManager.Notify (id, notificationBuilder.Build ());
		}
	}
}
