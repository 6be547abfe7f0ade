/*
 * Maps a device tag to the configuration screen that handles it, and builds an Intent for that
 * screen that carries the tag, name and address as extras. The four tags 1261, 1262, 12A1 and 12A2
 * share one screen. Any unlisted tag, including null, throws NotSupportedException before an
 * Intent is created.
 */
using System;
using Android.App;
using Android.Content;
using LantaTix.Common;
using AndroidX.AppCompat.App;

namespace LantaTix
{
	public static class ConfigureNavigation
	{
		public static Intent CreateConfigureIntent(Android.App.Activity activity, string tag, string name = null, string address = null)
		{
			Intent intent;

			switch (tag)
			{
				case "1251":
					intent = new Intent(activity, typeof(NfcConfigure1251Activity));
					break;
				case "1281":
					intent = new Intent(activity, typeof(NfcConfigure1281Activity));
					break;
				case "1261":
				case "1262":
				case "12A1":
				case "12A2":
					intent = new Intent(activity, typeof(NfcConfigure12AxActivity));
					break;
				case "8402":
					intent = new Intent(activity, typeof(NfcConfigure8402Activity));
					break;
				case "1851":
					intent = new Intent(activity, typeof(BleConfigure1851Activity));
					break;
				case "1851_demo":
					intent = new Intent(activity, typeof(BleConfigure1851DemoActivity));
					break;
				default:
					throw new NotSupportedException("invalid device tag: " + tag);
			}

			// Name and address are put even when null, so the receiving screen gets these keys
			// with null values.
			intent.PutExtra(Parameters.DeviceTag, tag);
			intent.PutExtra(Parameters.DeviceName, name);
			intent.PutExtra(Parameters.DeviceAddress, address);
			return intent;
		}
	}
}
