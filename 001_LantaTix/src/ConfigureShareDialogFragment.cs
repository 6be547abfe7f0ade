/*
 * Asks the user for a shared code in a dialog and passes it to the hosting NfcConfigureActivity
 * when OK is pressed. OK starts disabled and a text watcher enables it only while the field holds
 * exactly eight characters.
 */
using Android;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

namespace LantaTix
{
    public class ConfigureShareDialogFragment : AndroidX.Fragment.App.DialogFragment, IDialogInterfaceOnClickListener
    {
        EditText mCode;
        Button mPositiveButton;

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var view = Activity.LayoutInflater.Inflate(Resource.Layout.fragment_configure_share_dialog, null);

            mCode = view.FindViewById<EditText>(Resource.Id.txtCode);
            mCode.AfterTextChanged += (object sender, AfterTextChangedEventArgs e) =>
            {
                // This runs after every edit, so typing a ninth character disables OK again.
                mPositiveButton.Enabled = e.Editable.Length() == 8;
            };

            var builder = new AlertDialog.Builder(Activity);
            builder.SetView(view);
            builder.SetTitle(Resource.String.receive_shared_code_text);
            builder.SetPositiveButton(Resource.String.ok_text, this);
            builder.SetNegativeButton(Resource.String.cancel_text, this);

            var alert = builder.Create();

            // Show has to come before GetButton because the dialog's buttons are only available
            // once it has been shown.
            alert.Show();

            mPositiveButton = alert.GetButton((int) DialogButtonType.Positive);
            mPositiveButton.Enabled = false;

            return alert;
        }

        public void OnClick (IDialogInterface dialog, int which)
        {
            // Cancel also reaches here and does nothing. The host must be an NfcConfigureActivity
            // or the cast throws.
            if (which == (int) DialogButtonType.Positive && !string.IsNullOrWhiteSpace(mCode.Text))
            {
                ((NfcConfigureActivity)Activity).ShareDeviceConfigurationComplete(mCode.Text);
            }
        }
    }
}
