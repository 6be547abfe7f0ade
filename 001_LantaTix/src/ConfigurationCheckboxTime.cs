/*
 * Opens a time picker for an enabled row that has a value; picking a time checks the box and
 * stores the new text.
 */
using Android.Content;

namespace LantaTix
{
	public class ConfigurationCheckboxTime : ConfigurationCheckbox
	{
		public ConfigurationCheckboxTime(Context context)
			: base(context)
		{
		}

		public override void Activate()
		{
			if (HasValue && !Disabled)
			{
				Fragment.PopupTimeDialog("", Value, (newValue) =>
				{
					Checked = true;
					Value = newValue;
				});
			}
		}
	}
}
