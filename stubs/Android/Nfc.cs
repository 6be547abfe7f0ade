// Stands in for Android.Nfc: an enabled adapter with foreground dispatch, and tags whose NfcV technology passes frames to the tag that was presented.
using System;
using Android.App;
using Android.Content;

namespace Android.Nfc
{
	public sealed class NfcAdapter : Java.Lang.Object
	{
		public const string ActionTechDiscovered = "android.nfc.action.TECH_DISCOVERED";
		public const string ExtraTag = "android.nfc.extra.TAG";

		static readonly NfcAdapter adapter = new NfcAdapter();

		/// <summary>The activity that takes tags while in the foreground, and the intent it takes them with.</summary>
		internal static (Activity Activity, PendingIntent Intent) Dispatch { get; private set; }

		public static NfcAdapter GetDefaultAdapter(Context context) => adapter;

		public bool IsEnabled => true;

		public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists) => Dispatch = (activity, intent);

		public void DisableForegroundDispatch(Activity activity)
		{
			if (Dispatch.Activity == activity)
				Dispatch = default;
		}
	}

	/// <summary>A tag in the field; its answers to frames come from the tag's own stand-in.</summary>
	public sealed class Tag : Java.Lang.Object
	{
		internal Tag(Func<byte[], byte[]> transceive)
		{
			Transceive = transceive;
		}

		internal Func<byte[], byte[]> Transceive { get; }
	}
}

namespace Android.Nfc.Tech
{
	public sealed class NfcV : Java.Lang.Object
	{
		readonly Tag tag;

		NfcV(Tag tag)
		{
			this.tag = tag;
		}

		public static NfcV Get(Tag tag) => new NfcV(tag);

		public bool IsConnected { get; private set; }

		public void Connect() => IsConnected = true;

		public void Close() => IsConnected = false;

		public byte[] Transceive(byte[] data) => IsConnected ? tag.Transceive(data) : throw new Java.IO.IOException("not connected");
	}
}

namespace Java.Lang
{
	public sealed class Class : Object
	{
		readonly System.Type type;

		Class(System.Type type)
		{
			this.type = type;
		}

		public static Class FromType(System.Type type) => new Class(type);

		public string CanonicalName => type.FullName.ToLowerInvariant();
	}
}
