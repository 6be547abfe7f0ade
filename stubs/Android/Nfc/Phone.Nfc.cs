// Stands in for holding the phone to a device: the host API that presents the NFC tag of a device of a model.
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Nfc;

namespace Host
{
	public static partial class Phone
	{
		static readonly Dictionary<string, NfcVTag> nfcTags = new Dictionary<string, NfcVTag>();

		/// <summary>The device of the model the phone is held to: the same one each time, factory-fresh the first time.</summary>
		public static NfcVTag NfcTag(string model) => nfcTags.TryGetValue(model, out var tag) ? tag : nfcTags[model] = new NfcVTag(model);

		/// <summary>Holds the phone to a device of the model: the activity that takes tags in the foreground gets the tag with OnNewIntent.</summary>
		public static void Nfc(string model) => Run(() =>
		{
			var device = NfcTag(model);
			var (activity, pending) = NfcAdapter.Dispatch;
			if (activity == null)
			{
				Print("NFC: no app takes the tag");
				return;
			}
			var intent = new Intent(pending.Intent) { Action = NfcAdapter.ActionTechDiscovered }.Put(NfcAdapter.ExtraTag, new Tag(device.Transceive));
			ActivityStack.Start(activity, intent, -1);
		});
	}
}
