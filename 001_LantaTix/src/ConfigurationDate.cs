/*
 * Opens a date picker for an enabled row and stores the picked date text as the row's value.
 */
using Android.Content;

namespace LantaTix
{
	public class ConfigurationDate : ConfigurationValue
	{
		public ConfigurationDate(Context context)
			: base(context)
		{
		}

		public override void Activate()
		{
			if (!Disabled)
			{
				Fragment.PopupDateDialog("", Value, (newValue) =>
				{
					Value = newValue;
				});
			}
		}
	}
}
