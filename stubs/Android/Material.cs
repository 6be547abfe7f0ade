// Stands in for Google Material components: floating action button, text input layout, bottom sheet dialogs.
using Android.Content;
using Android.Util;
using Android.Widget;

namespace Google.Android.Material.FloatingActionButton
{
	public class FloatingActionButton : ImageButton
	{
		public FloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
}

namespace Google.Android.Material.TextField
{
	public class TextInputLayout : LinearLayout
	{
		public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public EditText EditText => (EditText)Find(v => v is EditText);
	}
}

namespace Google.Android.Material.BottomSheet
{
	public class BottomSheetDialogFragment : AndroidX.Fragment.App.DialogFragment
	{
	}
}
