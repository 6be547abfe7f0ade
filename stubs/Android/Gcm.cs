// Stands in for Google Cloud Messaging in Play Services: the app instance's id and tokens, the listener services, and the host call delivering a push message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Android.App;
using Android.Content;
using Android.Gms.Gcm;
using Android.OS;

namespace Android.Gms.Iid
{
	public sealed class InstanceID : Java.Lang.Object
	{
		string id;

		/// <summary>The id is made once and kept in the app's files, as Play Services keeps it with the app's data.</summary>
		public static InstanceID GetInstance(Context context)
		{
			var file = Path.Combine(context.FilesDir.AbsolutePath, "instance_id");
			if (!File.Exists(file))
				File.WriteAllText(file, Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant());
			return new InstanceID { id = File.ReadAllText(file) };
		}

		/// <summary>The same token each time for this instance, sender and scope.</summary>
		public string GetToken(string authorizedEntity, string scope, Bundle extras) => id + ":" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(id + "/" + authorizedEntity + "/" + scope))).TrimEnd('=');
	}

	public abstract class InstanceIDListenerService : Service
	{
		public override IBinder OnBind(Intent intent) => null;

		public abstract void OnTokenRefresh();
	}
}

namespace Android.Gms.Gcm
{
	public static class GoogleCloudMessaging
	{
		public const string InstanceIdScope = "GCM";
	}

	/// <summary>Each message is handed to OnMessageReceived off the UI thread.</summary>
	public abstract class GcmListenerService : Service
	{
		internal const string ExtraFrom = "from";

		public override IBinder OnBind(Intent intent) => null;

		public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
		{
			var data = intent.Extras;
			data.Remove(ExtraFrom);
			Host.Phone.RunInBackground(() => OnMessageReceived(intent.GetStringExtra(ExtraFrom), data));
			return StartCommandResult.NotSticky;
		}

		public abstract void OnMessageReceived(string from, Bundle data);
	}
}

namespace Host
{
	public static partial class Phone
	{
		/// <summary>Delivers a push message to the app's GCM listener service, as Play Services would.</summary>
		public static void ReceivePushMessage(string from, IDictionary<string, string> data) => Run(() =>
		{
			var listener = Application.AppAssembly.GetTypes().Single(t => t.IsSubclassOf(typeof(GcmListenerService)));
			var message = new Intent(Application.Context, listener).PutExtra(GcmListenerService.ExtraFrom, from);
			foreach (var entry in data)
				message.PutExtra(entry.Key, entry.Value);
			Application.Context.StartService(message);
		});
	}
}
