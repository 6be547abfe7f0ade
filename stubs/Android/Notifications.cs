// Stands in for Android notifications: the builder, the pending intent a notification opens, and the manager that shows one as a printed line.
using System;
using Android.Content;
using Android.Graphics;

namespace Android.App
{
	[Flags]
	public enum PendingIntentFlags
	{
		OneShot = 0x40000000,
	}

	public sealed class PendingIntent : Java.Lang.Object
	{
		internal Intent Intent { get; private set; }

		/// <summary>
		/// The context, request code and flags are ignored here, whereas on Android the request
		/// code and flags decide whether an existing pending intent is reused or updated.
		/// </summary>
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent { Intent = intent };
	}

	public sealed class Notification : Java.Lang.Object
	{
		string title, text;
		PendingIntent contentIntent;

		public override string ToString() => title + " - " + text + " - " + contentIntent?.Intent.Data;

		public abstract class Style : Java.Lang.Object
		{
		}

		public sealed class BigTextStyle : Style
		{
			public BigTextStyle BigText(string text) => this;
		}

		public sealed class Builder : Java.Lang.Object
		{
			readonly Notification notification = new Notification();

			public Builder(Context context)
			{
			}

			public Builder SetSmallIcon(int icon) => this;

			public Builder SetLargeIcon(Bitmap icon) => this;

			public Builder SetContentTitle(string title)
			{
				notification.title = title;
				return this;
			}

			public Builder SetContentText(string text)
			{
				notification.text = text;
				return this;
			}

			public Builder SetStyle(Style style) => this;

			public Builder SetAutoCancel(bool autoCancel) => this;

			public Builder SetContentIntent(PendingIntent intent)
			{
				notification.contentIntent = intent;
				return this;
			}

			public Notification Build() => notification;
		}
	}

	public sealed class NotificationManager : Java.Lang.Object
	{
		/// <summary>
		/// The id is ignored and the notification is only printed, whereas on Android a later
		/// notification with the same id replaces the earlier one.
		/// </summary>
		public void Notify(int id, Notification notification) => Host.Phone.Print("NOTIFICATION: " + notification);
	}
}
