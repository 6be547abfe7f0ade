/*
 * Checks the app's signed-out start state and the screens reachable from the main screen without
 * an account: the web pages, settings, the device catalogue and the sign-in chooser. Each test
 * starts from main through the shared PhoneFixture, and a test that leaves main returns there
 * before checking the next case.
 */
using System.IO;
using System.Linq;
using Host;
using LantaTix.Common;
using Xunit;

namespace LantaTix.Tests.App
{
    [Collection("Phone")]
    public class StartJobsTests
    {
        private readonly PhoneFixture phone;

        public StartJobsTests(PhoneFixture phone)
        {
            this.phone = phone;
            phone.BackToMain();
        }

        [Fact]
        public void StartShowsTheSignedOutMainScreenOverAFreshCacheAndDatabase()
        {
            var screen = Phone.Screen();

            // Carriage returns are removed so the expected "\n" and the four-space indent, which
            // show the title nested in the login layout, also match on Windows.
            Assert.Contains("mainViewLoginPage ConstraintLayout\n    title TextView \"Sign in\"", screen.Replace("\r", ""));
            Assert.DoesNotContain("mainViewLoggedPage", screen);
            foreach (var tile in new[] { "News", "Products", "Devices", "Settings" })
                Assert.Contains("TextView \"" + tile + "\"", screen);
            // The app's files and cache folders live under the fixture's temporary home, so their
            // presence shows start-up created the database and the backup folder.
            Assert.True(File.Exists(Path.Combine(phone.Home, "files", "finder.db")));
            Assert.True(Directory.Exists(Path.Combine(phone.Home, "cache", "backup")));
            Assert.DoesNotContain(Phone.Printed, line => line.StartsWith("CRASH"));
        }

        [Fact]
        public void NewsProductsAndPrivacyPolicyLoadTheirPagesAndGoBack()
        {
            // Each case pairs the taps that reach a web page with the URL it must load; the
            // privacy policy needs two taps, through Settings.
            foreach (var (path, url) in new[] { (new[] { "\"News\"" }, LanviVex.GetNewsUrl()), (new[] { "\"Products\"" }, LanviVex.GetProductsUrl()), (new[] { "\"Settings\"", "\"Privacy policy\"" }, LanviVex.GetPrivacyPolicyUrl()) })
            {
                foreach (var step in path)
                    Phone.Tap(step);

                var screen = Phone.Screen();
                Assert.Contains("web WebView <" + url + ">", screen);
                Assert.DoesNotContain("progress ProgressBar", screen);
                // "WEB: " plus the URL in the printed log shows the page load was reported, not
                // only set on the view.
                Assert.Contains("WEB: " + url, Phone.Printed);

                Phone.Back();
                Assert.IsNotType<PrivacyPolicyActivity>(Phone.Current);
                // Returns fully to main so the next case's first tap is made from the main screen.
                phone.BackToMain();
            }
        }

        [Fact]
        public void SettingsListTheVersionAndBuildAndNoSignOutWhenSignedOut()
        {
            Phone.Tap("mainViewSettings");

            var screen = Phone.Screen();
            Assert.Contains("title TextView \"App version\"", screen);
            Assert.Contains("text TextView \"1.0 (build: 1)\"", screen);
            Assert.Contains("title TextView \"Privacy policy\"", screen);
            Assert.DoesNotContain("Sign out", screen);
        }

        [Fact]
        public void DeviceCatalogueListsEachFamilyOnceAndOpensItsScreen()
        {
            Phone.Tap("\"Devices\"");
            var screen = Phone.Screen();
            // Counts dump lines to prove the "Timer 1251" entry is listed exactly once.
            Assert.Equal(1, screen.Split('\n').Count(line => line.Contains("\"Timer 1251\"")));

            foreach (var (family, activity) in new[] { ("Plants", "PlantsNoLoginActivity"), ("Twilight switch 1851", "Ble1851DevicesActivity"), ("Twilight switch 1851 (demo)", "Ble1851DemoActivity"), ("Multifunction timer 8402", "NfcConfigureActivity"), ("Timer 12A2", "NfcConfigureActivity") })
            {
                Phone.Tap("\"" + family + "\"");
                // Compares by type name, so the expected activity classes need not be referenced
                // here.
                Assert.Equal(activity, Phone.Current.GetType().Name);
                Phone.Back();
                Assert.IsType<DevicesActivity>(Phone.Current);
            }
        }

        [Fact]
        public void SignInChooserOpensFromTheHeaderAndFromThePlantsSignInPrompt()
        {
            Phone.Tap("\"Sign in\"");
            Phone.Tap("activityChooserButtonRegister");
            Assert.Contains("buttonEmail Button \"Continue with email\"", Phone.Screen());
            Phone.Back();
            Assert.IsType<RegisterSignInChooserActivity>(Phone.Current);

            phone.BackToMain();
            Phone.Tap("\"Devices\"");
            Phone.Tap("\"Plants\"");
            Phone.Tap("register");
            Assert.Contains("buttonGoogle Button \"Sign in with Google\"", Phone.Screen());
        }
    }
}
