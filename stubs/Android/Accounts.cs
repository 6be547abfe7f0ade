// Stands in for the accounts signed in on the phone and the pickers Google and Facebook sign-in show for them.
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace Host
{
	public static partial class Phone
	{
		/// <summary>The email of the account signed in on the phone, offered by the Google and Facebook sign-ins.</summary>
		public static string AccountEmail { get; set; } = "user@example.com";
	}

	/// <summary>Shows the phone's account; a tap on it answers Ok with the email, back answers Canceled.</summary>
	sealed class AccountPickerActivity : Activity
	{
		internal const string ExtraTitle = "title";
		internal const string ExtraEmail = "email";

		protected internal override void OnCreate(Bundle savedInstanceState)
		{
			Title = Intent.GetStringExtra(ExtraTitle);
			var account = new Button(this) { Text = Phone.AccountEmail };
			account.Click += (sender, e) =>
			{
				SetResult(Result.Ok, new Intent().PutExtra(ExtraEmail, account.Text));
				Finish();
			};
			SetContentView(account);
		}
	}
}
