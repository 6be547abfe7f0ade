/*
 * Asks for a new device name in an alert dialog with one text field, pre-filled with the old name
 * that Create stores in Arguments. The OK button is enabled only while the text's UTF-8 byte count
 * stays within the maximum. Pressing OK hands the old and new names to the IRename listener found
 * on attach, which is the target fragment or else the host context.
 */
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;

namespace LantaTix
{
    public class DeviceRenameDialogFragment : AndroidX.Fragment.App.DialogFragment, IDialogInterfaceOnClickListener
    {
        /// <summary>
        /// Bundle keys for the old name and the byte limit, written by Create and read back by the
        /// dialog.
        /// </summary>
        const string ParamOldName = "com.zentavik.Toolbox.DeviceRenameDialogFragment.OldName";
        const string ParamMaxLength = "com.zentavik.Toolbox.DeviceRenameDialogFragment.Maxength";

        public interface IRename
        {
            void Rename(string oldName, string newName);
        }

        IRename listener;
        EditText edit;
        AlertDialog dialog;
        Button ok;
        int maxLength;

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);

            // A target fragment takes precedence over the host activity; if neither implements
            // IRename, the dialog has no one to report to and attaching fails.
            listener = TargetFragment as IRename ?? context as IRename;
            if (listener == null)
            {
                throw new System.NotSupportedException("context should implement DeviceRenameDialogFragment.IRename");
            }
        }

        public override void OnDetach()
        {
            base.OnDetach();

            listener = null;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // A limit of zero disables the length check in IsTextValid.
            maxLength = Arguments.GetInt(ParamMaxLength);

            var frameLayout = new FrameLayout(Activity);

            var layoutParams = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            var margin = UXUtils.DpToPx(Activity, 32);
            layoutParams.SetMargins(margin, margin, margin, margin);
            layoutParams.Gravity = GravityFlags.Center;

            edit = new EditText(Activity) {
                LayoutParameters = layoutParams,
                Text = Arguments.GetString(ParamOldName),
            };
            // Re-checks the length after each edit; ok is assigned in OnResume.
            edit.AfterTextChanged += (sender, e) =>
            {
                ok.Enabled = IsTextValid(new string(e.Editable.ToArray()));
            };
            frameLayout.AddView(edit);
            dialog = new AlertDialog.Builder(Activity)
                .SetTitle(Resources.GetString(Resource.String.RenameDevice))
                .SetView(frameLayout)
                .SetPositiveButton(Resource.String.Ok, this)
                .SetNegativeButton(Resource.String.Cancel, this)
                .Create();
            return dialog;
        }

        public override void OnResume()
        {
            base.OnResume();

            // The positive button is fetched here, after the dialog has been shown, and enabled
            // according to the pre-filled name.
            ok = dialog.GetButton((int)DialogButtonType.Positive);
            ok.Enabled = IsTextValid(edit.Text);
        }

        /// <summary>
        /// Counts UTF-8 bytes, not characters: with a limit of 14, 14 ASCII letters pass but 8
        /// two-byte letters, 16 bytes, do not.
        /// </summary>
        bool IsTextValid(string text)
        {
            if (maxLength == 0)
                return true;
            if (text == null)
                return true;
            return Encoding.UTF8.GetByteCount(text) <= maxLength;
        }

        public void OnClick(IDialogInterface dialog, int which)
        {
            // Only OK reports; cancel just lets the dialog close. The listener gets the name
            // originally passed to Create, so it can ignore an unchanged name.
            if (which == (int)DialogButtonType.Positive)
            {
                if (listener != null)
                {
                    listener.Rename(Arguments.GetString(ParamOldName), edit.Text);
                }
            }
        }

        public static DeviceRenameDialogFragment Create(string oldName, int maxLength)
        {
            var dialog = new DeviceRenameDialogFragment();
            // Creates the argument bundle if none exists, then stores the name and limit for
            // OnCreateDialog.
            if (dialog.Arguments == null)
            {
                dialog.Arguments = new Bundle();
            }
            dialog.Arguments.PutString(ParamOldName, oldName);
            dialog.Arguments.PutInt(ParamMaxLength, maxLength);
            return dialog;
        }
    }
}
