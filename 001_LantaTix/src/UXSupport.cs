using Android.Content;

namespace LantaTix
{
	public static class UXSupport
	{
		/// <summary>
		/// Null when no string resource has that name.
		/// </summary>
		public static string GetStringResource(Context context, string name)
		{
			int id = context.Resources.GetIdentifier(name, "string", context.PackageName);
			return id != 0 ? context.Resources.GetString(id) : null;
		}

		public static int GetDrawableResourceId(Context context, string name)
		{
			return context.Resources.GetIdentifier(name, "drawable", context.PackageName);
		}
	}
}
