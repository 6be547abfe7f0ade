/*
 * Turns a device function's Tag into display text and an image. It builds resource names from a
 * fixed prefix plus the tag and looks them up by name, falling back to the raw tag when no such
 * string exists. DisplayFunction fills an optional text view and an optional image view.
 */
using System;

using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Support.V7.App;
using V4 = Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Support.Design.Widget;
using Android.Util;
using Android.Webkit;

using LantaTix.Configurations;
using Square.Picasso;

namespace LantaTix
{
	public static class Ble1372Helpers
	{
		public static string GetFunctionName (Context context, Device13xxFunction function) {
			if (context == null)
				throw new ArgumentNullException (nameof (context));
			if (function == null)
				throw new ArgumentNullException (nameof (function));

			// GetIdentifier returns 0 for an unknown name, and then the tag itself is returned.
			// For example, tag "TP" looks up the string device_1372_function_name_TP.
			var functionNameId = context.Resources.GetIdentifier ("device_1372_function_name_" + function.Tag, "string", context.PackageName);
			return (functionNameId > 0 ? context.Resources.GetString (functionNameId) : null) ?? function.Tag;
		}

		public static string GetFunctionDescription (Context context, Device13xxFunction function) {
			if (context == null)
				throw new ArgumentNullException (nameof (context));
			if (function == null)
				throw new ArgumentNullException (nameof (function));

			var functionDescriptionId = context.Resources.GetIdentifier ("device_1372_function_description_" + function.Tag, "string", context.PackageName);
			return (functionDescriptionId > 0 ? context.Resources.GetString (functionDescriptionId) : null) ?? function.Tag;
		}

		/// <summary>
		/// A null context throws. A null function leaves both views as they were, and either view
		/// may be null to skip it.
		/// </summary>
		public static void DisplayFunction (Context context, ImageView imageView, TextView textView, Device13xxFunction function) {
			if (context == null)
				throw new ArgumentNullException (nameof (context));

			if (function != null) {
				var descriptionId = context.Resources.GetIdentifier ("device_1372_function_description_" + function.Tag, "string", context.PackageName);

				if (textView != null)
					textView.Text = GetFunctionDescription (context, function);

				if (imageView != null) {
					// The image comes from the app's bundled assets, named by the tag, and Picasso
					// loads it into the view.
					var imageUri = $"file:///android_asset/ble1372/function_{function.Tag}.png";
					Picasso.With (context).Load (imageUri).Into (imageView);
				}
			}
		}
	}
}
