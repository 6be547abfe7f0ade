/*
 * Shows a modal dialog with one numeric field for a four-digit PIN and hands the result to its
 * host through ISetPin. A factory method fills the argument bundle, OnCreateDialog builds the
 * dialog from it, OnResume looks up the OK button and sets its first enabled state, and a text
 * watcher keeps that state current while the user types. Pressing OK passes the typed text to
 * SetPin; pressing Cancel calls Cancel on the host.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;

namespace LantaTix
{
    public class AskPinDialogFragment : AndroidX.Fragment.App.DialogFragment, IDialogInterfaceOnClickListener
    {
        /// <summary>
        /// Callback the host implements; one of the two methods runs per button press, and only
        /// while the fragment is attached.
        /// </summary>
        public interface ISetPin
        {
            void SetPin(string pin);
            void Cancel();
        }

        private const string ParamTitle = "com.zentavik.Toolbox.DeviceRenameDialogFragment.Title";
        private const string ParamText = "com.zentavik.Toolbox.DeviceRenameDialogFragment.Text";
        private const string ParamOldPin = "com.zentavik.Toolbox.DeviceRenameDialogFragment.OldPin";
        private const string ParamAllowEmptyPin = "com.zentavik.Toolbox.DeviceRenameDialogFragment.AllowEmptyPin";

        /// <summary>
        /// Set in OnAttach and cleared in OnDetach, so a button press after detaching reaches no
        /// one.
        /// </summary>
        private ISetPin listener;
        private EditText edit;
        private Button ok;
        private AlertDialog dialog;
        private bool allowEmptyPin;

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            // A target fragment wins over the hosting context when both implement the interface;
            // if neither does, attaching fails with an exception.
            listener = TargetFragment as ISetPin ?? context as ISetPin;
            if (listener == null)
            {
                throw new NotSupportedException("context should implement AskPinDialogFragment.ISetPin");
            }
        }

        public override void OnDetach()
        {
            base.OnDetach();
            listener = null;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var layout = new FrameLayout(Activity);
            // Read once here and reused by OnResume and the text watcher.
            allowEmptyPin = Arguments.GetBoolean(ParamAllowEmptyPin);
            var layoutParams = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            var pad = UXUtils.DpToPx(Activity, 32);
            layoutParams.SetMargins(pad, pad, pad, pad);
            layoutParams.Gravity = GravityFlags.Center;
            edit = new EditText(Activity);
            edit.LayoutParameters = layoutParams;
            // The text is set before the watcher is attached, so the watcher cannot run before
            // OnResume has looked up the OK button it changes.
            edit.Text = Arguments.GetString(ParamOldPin) ?? "";
            edit.InputType = Android.Text.InputTypes.ClassNumber;
            edit.AfterTextChanged += (sender, e) =>
            {
                var len = e.Editable.Length();
                // OK is enabled only for exactly four digits, or for an empty field when empty
                // PINs are allowed: "1234" enables it, "123" and "12a4" do not, and "" does only
                // in the set-PIN variant.
                ok.Enabled = (len == 4 || (allowEmptyPin && len == 0)) && e.Editable.All(char.IsDigit);
            };
            layout.AddView(edit);
            var builder = new AlertDialog.Builder(Activity)
                .SetTitle(Arguments.GetString(ParamTitle))
                .SetView(layout)
                .SetPositiveButton(Resource.String.button_ok, this)
                .SetNegativeButton(Resource.String.button_cancel, this);
            dialog = builder.Create();
            return dialog;
        }

        public override void OnResume()
        {
            base.OnResume();
            // AlertDialog creates its buttons only once it is shown, so the button is fetched here
            // rather than in OnCreateDialog.
            ok = dialog.GetButton((int)DialogButtonType.Positive);
            // Sets the starting state for a prefilled old PIN; this check looks only at the
            // length, while the watcher also requires digits.
            ok.Enabled = edit.Text.Length == 4 || (allowEmptyPin && edit.Text.Length == 0);
        }

        public void OnClick(IDialogInterface dialog, int which)
        {
            if (listener != null)
            {
                if (which == (int)DialogButtonType.Negative)
                {
                    listener.Cancel();
                }
                if (which == (int)DialogButtonType.Positive)
                {
                    listener.SetPin(edit.Text);
                }
            }
        }

        /// <summary>
        /// Builds the dialog that asks for an existing PIN: an empty field never enables OK, and a
        /// given old PIN prefills the field.
        /// </summary>
        public static AskPinDialogFragment CreateAskPin(Android.Content.Context context, string oldPin = null)
        {
            AskPinDialogFragment f = new AskPinDialogFragment();
            if (f.Arguments == null)
            {
                f.Arguments = new Bundle();
            }
            f.Arguments.PutString(AskPinDialogFragment.ParamOldPin, oldPin);
            f.Arguments.PutString(AskPinDialogFragment.ParamTitle, context.Resources.GetString(Resource.String.ask_pin_ask_title));
            f.Arguments.PutString(AskPinDialogFragment.ParamText, context.Resources.GetString(Resource.String.ask_pin_ask_text));
            f.Arguments.PutBoolean(AskPinDialogFragment.ParamAllowEmptyPin, false);
            return f;
        }

        /// <summary>
        /// Same as CreateAskPin except for the texts and for allowing an empty PIN, so the user can
        /// submit a blank field.
        /// </summary>
        public static AskPinDialogFragment CreateSetPin(Android.Content.Context context, string oldPin = null)
        {
            AskPinDialogFragment f = new AskPinDialogFragment();
            if (f.Arguments == null)
            {
                f.Arguments = new Bundle();
            }
            f.Arguments.PutString(AskPinDialogFragment.ParamOldPin, oldPin);
            f.Arguments.PutString(AskPinDialogFragment.ParamTitle, context.Resources.GetString(Resource.String.set_pin_ask_title));
            f.Arguments.PutString(AskPinDialogFragment.ParamText, context.Resources.GetString(Resource.String.set_pin_ask_text));
            f.Arguments.PutBoolean(AskPinDialogFragment.ParamAllowEmptyPin, true);
            return f;
        }
    }
}
