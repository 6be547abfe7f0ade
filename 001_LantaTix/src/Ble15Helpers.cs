/*
 * Resolves display text and images for a 15xx device function from the function's Tag. Names and
 * descriptions are looked up as string resources whose identifiers are a fixed prefix plus the
 * tag, and the tag itself is the fallback. DisplayFunction fills an optional text view with the
 * description and loads the matching bundled PNG asset into an optional image view through
 * Picasso.
 */
using System;
using Android.Content;
using Android.Widget;
using LantaTix.Configurations;

namespace LantaTix
{
    public static class Ble15Helpers
    {
        public static string GetFunctionName(Context context, Device15xxFunction function)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (function == null) throw new ArgumentNullException(nameof(function));

            // GetIdentifier returns 0 when no resource matches, so for a tag X with no
            // device_1571_function_name_X string the method returns X itself.
            var id = context.Resources.GetIdentifier($"device_1571_function_name_{function.Tag}", "string", context.PackageName);
            var name = id > 0 ? context.Resources.GetString(id) : null;
            return name ?? function.Tag;
        }

        public static string GetFunctionDescription(Context context, Device15xxFunction function)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (function == null) throw new ArgumentNullException(nameof(function));

            var id = context.Resources.GetIdentifier($"device_1571_function_description_{function.Tag}", "string", context.PackageName);
            var name = id > 0 ? context.Resources.GetString(id) : null;
            return name ?? function.Tag;
        }

        public static void DisplayFunction(Context context, ImageView imageView, TextView textView, Device15xxFunction function)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            // Unlike the two lookups above, a null function is ignored here rather than rejected,
            // and either view may be null to skip it.
            if (function == null)
            {
                return;
            }

            var name = context.Resources.GetIdentifier($"device_1571_function_description_{function.Tag}", "string", context.PackageName);
            if (textView != null)
            {
                textView.Text = GetFunctionDescription(context, function);
            }

            if (imageView != null)
            {
                // The asset path is built from the tag, so tag X loads function_X.png from the
                // ble1571 folder of the app assets.
                var uri = $"file:///android_asset/ble1571/function_{function.Tag}.png";
                Square.Picasso.Picasso.With(context).Load(uri).Into(imageView);
            }
        }
    }
}
