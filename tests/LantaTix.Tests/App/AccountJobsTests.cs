/*
 * Drives the app's account screens on the shared simulated phone and checks each result in four
 * places: the screen dump, the printed toast and notification lines, the app's local database and
 * the requests the cloud server logged. The constructor returns the app to the main screen before
 * each test, and Dispose signs out after it, so each test starts signed out on the main screen.
 * Accounts are made either through the app or directly on the server with CreateUser, each under a
 * fresh NewEmail address. The static helpers SignIn, SignOut, Until, Shows, NewEmail and
 * CreateUser are also imported by other job test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Host;
using LantaTix.Common;
using SQLite;
using Xunit;

namespace LantaTix.Tests.App
{
    [Collection("Phone")]
    public class AccountJobsTests : IDisposable
    {
        private readonly PhoneFixture phone;

        public AccountJobsTests(PhoneFixture phone)
        {
            // The fixture is kept for Dispose and for the database path under phone.Home.
            this.phone = phone;
            phone.BackToMain();
        }

        /// <summary>Each test leaves the app signed out, as the other screens' tests expect.</summary>
        public void Dispose()
        {
            SignOut(phone);
        }

        /// <summary>
        /// Does nothing when already signed out. Otherwise it goes through Settings, Sign out and
        /// the confirmation button, then waits until the app is both signed out and back on
        /// MainActivity.
        /// </summary>
        internal static void SignOut(PhoneFixture phone)
        {
            phone.BackToMain();
            if (LanviVex.IsAuthenticated)
            {
                Phone.Tap("\"Settings\"");
                Phone.Tap("\"Sign out\"");
                Phone.Tap("btnLogout");
                Until(() => !LanviVex.IsAuthenticated && Phone.Current is MainActivity);
            }
        }

        [Fact]
        public void RegisterWithEmailCreatesTheAccountAndStoresItInTheConfigurationTable()
        {
            var email = NewEmail();
            OpenRegistration();
            Fill("Ana", "Novak", email, "secret1");
            // Ticking the consent box opens the privacy policy over the form, so Back is needed to
            // reach the Register button again.
            Phone.Check("checkbox_policy");
            Assert.IsType<PrivacyPolicyActivity>(Phone.Current);
            Phone.Back();

            // Only lines printed after this mark count, so a matching toast left by an earlier
            // test cannot pass the check.
            var mark = Phone.Printed.Count;
            Phone.Tap("registerButton");

            Shows(mark, "TOAST: Registration complete. A confirmation was sent to " + email + ".");
            Until(() => Phone.Current is MainActivity);
            // The row is looked up in finder.db under the app's home directory; the mobile_token
            // condition means the row only counts once the account is also signed in.
            using (var database = new SQLiteConnection(Path.Combine(phone.Home, "files", "finder.db")))
                Assert.Equal("Ana", database.ExecuteScalar<string>("SELECT user_given_name FROM configuration WHERE user_email = ? AND mobile_token IS NOT NULL", email));
        }

        [Fact]
        public async Task SignInShowsTheNameEmailAndSharingCodeInTheMainHeader()
        {
            var email = NewEmail();
            var sharingCode = (await CreateUser(email, "secret1", "Ana", "Novak")).GetProperty("sharingCode").GetString();

            SignIn(email, "secret1");

            Until(() => Phone.Current is MainActivity);
            // The expected text joins lines with "\n" and four-space indents per level, so any
            // "\r" is removed first.
            var screen = Phone.Screen().Replace("\r", "");
            // The name, email and sharing code must appear as consecutive children of the
            // signed-in header, and the login page must be gone.
            Assert.Contains("mainViewLoggedPage ConstraintLayout\n    title TextView \"" + email + "\"\n    cabTextName TextView \"Ana Novak\"\n    cabTextSharingCode TextView \"Sharing code: " + sharingCode + "\"", screen);
            Assert.DoesNotContain("mainViewLoginPage", screen);
        }

        [Fact]
        public async Task ResetPasswordSendsTheRequestAndCloses()
        {
            var email = NewEmail();
            await CreateUser(email, "secret1");
            Phone.Tap("\"Sign in\"");
            Phone.Tap("activityChooserButtonLogin");
            Phone.Tap("forgotButton");
            Phone.Type("username", email);

            var mark = Phone.Printed.Count;
            Phone.Tap("send");

            Shows(mark, "TOAST: A message to reset the password was sent to " + email + ".");
            Assert.Contains(CloudServer.Requests, request => request.StartsWith("/_api/v1/auth/password/send-update-email ") && request.Contains(email));
            Until(() => Phone.Current is LoginActivity);
        }

        [Theory]
        [InlineData("googleButton")]
        [InlineData("facebookButton")]
        public void GoogleAndFacebookSignInThePhonesAccount(string button)
        {
            Phone.AccountEmail = NewEmail();
            Phone.Tap("\"Sign in\"");
            Phone.Tap("activityChooserButtonLogin");
            Phone.Tap(button);

            // Tapping the address in the chooser picks the phone account set above, and the app
            // signs in with that email.
            Phone.Tap("\"" + Phone.AccountEmail + "\"");

            Until(() => Phone.Current is MainActivity);
            Assert.Contains("cabTextName TextView \"" + Phone.AccountEmail + "\"", Phone.Screen());
            Assert.Equal(Phone.AccountEmail, LanviVex.Configuration.UserEmail);
        }

        [Fact]
        public void FacebookFromTheRegisterSheetSignsInThePhonesAccount()
        {
            Phone.AccountEmail = NewEmail();
            Phone.Tap("\"Sign in\"");
            Phone.Tap("activityChooserButtonRegister");
            Phone.Tap("buttonFacebook");

            Phone.Tap("\"" + Phone.AccountEmail + "\"");

            // Reaching MainActivity alone is not enough here, since the main screen is also shown
            // signed out.
            Until(() => Phone.Current is MainActivity && LanviVex.IsAuthenticated);
            Assert.Contains("cabTextName TextView \"" + Phone.AccountEmail + "\"", Phone.Screen());
        }

        [Fact]
        public async Task LogOutClearsTheProfileTokenAndLocalPlants()
        {
            var email = NewEmail();
            await CreateUser(email, "secret1");
            SignIn(email, "secret1");
            Until(() => Phone.Current is MainActivity);
            // Adds a local plant directly through the app's database so the test can show that
            // sign-out deletes it.
            var database = Platform.GetDatabase(Phone.Current);
            await database.CreatePlant(Guid.NewGuid().ToString(), "Home");

            Phone.Tap("\"Settings\"");
            Phone.Tap("\"Sign out\"");
            Phone.Tap("btnLogout");

            Until(() => Phone.Current is MainActivity && !LanviVex.IsAuthenticated);
            Assert.Contains("mainViewLoginPage ConstraintLayout", Phone.Screen());
            Assert.Null(LanviVex.Configuration.UserEmail);
            Assert.Empty(await database.ListPlants());
        }

        [Fact]
        public async Task PushTokenReachesTheServerForTheSignedInUserAndAMessageBuildsItsNotification()
        {
            var email = NewEmail();
            await CreateUser(email, "secret1");
            SignIn(email, "secret1");
            Until(() => Phone.Current is MainActivity);

            // The app starts its registration service when MainActivity is created, as on a new start.
            Phone.Tap("\"Settings\"");
            Phone.Start("MainActivity");

            // The registration request must carry the signed-in user's mobile token; the next
            // assertion also requires the GCM token in a request that carries it.
            Until(() => CloudServer.Requests.Any(request => request.StartsWith("/_api/v1/notifications/register/gcm ") && request.Contains(LanviVex.Configuration.MobileToken)));
            Assert.Contains(CloudServer.Requests, request => request.Contains(LanviVex.Configuration.MobileToken) && request.Contains(LanviVex.Configuration.GcmToken));
            Phone.Back();

            // The expected notification line joins title, message and link with " - "; the id does
            // not appear in it.
            var mark = Phone.Printed.Count;
            Phone.ReceivePushMessage("sender", new Dictionary<string, string> { { "title", "Firmware" }, { "message", "A new version is out" }, { "link", "https://example.org/news/1" }, { "id", "7" } });

            Shows(mark, "NOTIFICATION: Firmware - A new version is out - https://example.org/news/1");
        }

        [Fact]
        public async Task RegisterRefusesWithoutConsentAnExistingUserAndEmptyFields()
        {
            var email = NewEmail();
            await CreateUser(email, "secret1");
            OpenRegistration();
            Fill("Ana", "Novak", NewEmail(), "secret1");
            Phone.Tap("registerButton");
            // Without the consent tick the Register button stays disabled, so the tap above has no
            // effect.
            Assert.Contains("registerButton Button \"Register\" (disabled)", Phone.Screen());

            Phone.Check("checkbox_policy");
            Phone.Back();
            // Tries an address already on the server with a different password, then all fields
            // empty. Each attempt must give the same toast and leave the form open.
            foreach (var user in new[] { email, "" })
            {
                Fill("", "", user, user == "" ? "" : "other");
                var mark = Phone.Printed.Count;
                Phone.Tap("registerButton");
                Shows(mark, "TOAST: The cloud service cannot be reached. Please try again later.");
                Assert.IsType<RegisterActivity>(Phone.Current);
            }
            Assert.False(LanviVex.IsAuthenticated);
        }

        [Fact]
        public async Task SignInRefusesAWrongPasswordAndEmptyFields()
        {
            var email = NewEmail();
            await CreateUser(email, "secret1");
            // A wrong password and empty fields give the same toast. BackToMain is needed after
            // each attempt because SignIn starts from the main screen's "Sign in" entry.
            foreach (var (user, password) in new[] { (email, "wrong"), ("", "") })
            {
                var mark = Phone.Printed.Count;
                SignIn(user, password);
                Shows(mark, "TOAST: Incorrect user name or password.");
                Assert.IsType<LoginActivity>(Phone.Current);
                phone.BackToMain();
            }
            Assert.False(LanviVex.IsAuthenticated);
        }

        internal static string NewEmail() => Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.org";

        /// <summary>Creates an account straight on the server, as another phone would.</summary>
        internal static async Task<JsonElement> CreateUser(string email, string password, string firstname = null, string lastname = null)
        {
            using (var client = new HttpClient())
            {
                // The absolute path replaces any path on AuthBase. The anonymous members become
                // the JSON fields username, email, password, firstname and lastname, with null for
                // names not given.
                var reply = await client.PostAsJsonAsync(new Uri(LanviVex.AuthBase, "/_api/v1/auth/mobile/register"), new { username = email, email, password, firstname, lastname });
                // Returns only the reply's "data" object, from which callers read fields such as
                // sharingCode; GetProperty throws if the reply has no "data".
                return (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
            }
        }

        /// <summary>
        /// Goes from the main screen to the email registration form.
        /// </summary>
        private static void OpenRegistration()
        {
            Phone.Tap("\"Sign in\"");
            Phone.Tap("activityChooserButtonRegister");
            Phone.Tap("buttonEmail");
        }

        private static void Fill(string given, string family, string email, string password)
        {
            Phone.Type("givenEdit", given);
            Phone.Type("familyEdit", family);
            Phone.Type("emailEdit", email);
            Phone.Type("passwordEdit", password);
        }

        internal static void SignIn(string user, string password)
        {
            Phone.Tap("\"Sign in\"");
            Phone.Tap("activityChooserButtonLogin");
            Phone.Type("usernameEdit", user);
            Phone.Type("passwordEdit", password);
            Phone.Tap("loginButton");
        }

        /// <summary>The app's cloud calls end off the UI thread, so the test waits for what they lead to.</summary>
        internal static void Until(Func<bool> done)
        {
            // Checks at most 100 times, calling Phone.Wait(100) between checks, and returns
            // quietly on timeout, so callers must assert afterwards, as Shows does.
            for (int i = 0; i < 100 && !done(); i++)
                Phone.Wait(100);
        }

        internal static void Shows(int mark, string line)
        {
            // Printed is locked while it is read, since lines may be added while the test waits;
            // Skip(mark) restricts the search to lines printed after the mark.
            Func<bool> shown = () => { lock (Phone.Printed) return Phone.Printed.Skip(mark).Contains(line); };
            Until(shown);
            // Checks once more after waiting, using the expected line as the failure message.
            Assert.True(shown(), line);
        }
    }
}
