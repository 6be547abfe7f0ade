using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Host;
using LantaTix.Common;
using LantaTix.Configurations;
using Xunit;

namespace LantaTix.Tests.App
{
    /// <summary>
    /// Each test holds the phone to its own device model, so the devices' memories stay apart.
    /// </summary>
    [Collection("Phone")]
    public class NfcJobsTests : IDisposable
    {
        private readonly PhoneFixture phone;

        public NfcJobsTests(PhoneFixture phone)
        {
            this.phone = phone;
            phone.BackToMain();
        }

        public void Dispose()
        {
            phone.BackToMain();
            if (LanviVex.IsAuthenticated)
                SignOut();
        }

        [Fact]
        public void HubShowsNewAndSavedTabsForTheFamily()
        {
            OpenHub("Timer 1251");

            Assert.IsType<NfcConfigureActivity>(Phone.Current);
            Assert.Contains("pager ViewPager page 0 of 2: New", Phone.Screen());
            Assert.Contains("text TextView \"Create a new configuration for Timer 1251.\"", Phone.Screen());
            Phone.Select("pager", 1);
            Assert.Contains("pager ViewPager page 1 of 2: Saved", Phone.Screen());
        }

        [Fact]
        public void ReadingADeviceOpensItsScreenFilledFromTheTag()
        {
            var device = Phone.NfcTag("12A1");
            // Germany, postal code 10, in the read area
            device.Memory[42] = 5;
            device.Memory[43] = 10;
            OpenHub("Timer 12A1");

            Phone.Tap("button_read");
            Phone.Nfc("12A1");
            CloseWhenDone();

            Assert.IsType<NfcConfigure12AxActivity>(Phone.Current);
            Phone.Select("configurenfcdevicepager", 1);
            var screen = Phone.Screen();
            Assert.Contains("Text TextView \"Germany\"", screen);
            Assert.Contains("Text TextView \"10\"", screen);
        }

        [Fact]
        public void Timer1251WeeklyProgrammeIsWrittenWithTheDevicesPin()
        {
            var device = Phone.NfcTag("1251");
            // the owner set a PIN on the device
            device.Memory[33] |= 1;
            OpenHub("Timer 1251");
            Phone.Tap("button_personalize");
            Phone.Tap("\"Programme\"");
            Phone.Dialog("1");
            Phone.Select("configure1251_pager", 1);

            // The dial is 1000 px square: its centre unlocks editing; on the ring (898, 635) is
            // 07:00 and (733, 849) 09:30; the top corners copy and paste.
            Phone.Touch("timer", (500, 500));
            Phone.Touch("timer", (898, 635), (733, 849));
            Phone.Touch("timer", (500, 500));
            Phone.Touch("timer", (50, 50));
            Phone.Select("configure1251_pager", 2);
            Phone.Touch("timer", (950, 50));
            // (527, 81) is 00:00 and (473, 81) 23:30; the bottom right corner adds 30 minutes to
            // the grabbed edge. Wednesday is grown to a full day, then starts at 00:30; pasted on
            // Thursday, its end at midnight is moved to 00:30, which fills the day again.
            Phone.Select("configure1251_pager", 3);
            Phone.Touch("timer", (500, 500));
            Phone.Touch("timer", (527, 81), (912, 418), (686, 877), (184, 777), (151, 267), (473, 81));
            Phone.Touch("timer", (950, 950));
            Phone.Touch("timer", (527, 81));
            Phone.Touch("timer", (950, 950));
            Phone.Touch("timer", (500, 500));
            Phone.Touch("timer", (50, 50));
            Phone.Select("configure1251_pager", 4);
            Phone.Touch("timer", (950, 50));
            Phone.Touch("timer", (500, 500));
            Phone.Touch("timer", (473, 81));
            Phone.Touch("timer", (950, 950));
            Phone.Touch("timer", (500, 500));
            Phone.Tap("configure1251_button");
            Phone.Nfc("1251");
            Phone.Type("action_pin", "123");
            Assert.Contains("send_received_data Button \"Send configuration\" (disabled)", Phone.Screen());
            Phone.Type("action_pin", "1234");
            Phone.Tap("send_received_data");
            CloseWhenDone();

            var written = new Device1251Data(device.Memory[256..316]);
            Assert.Equal((byte)NfcCommand.UpdateProgWeekly, device.Memory[256]);
            Assert.Equal(new[] { 0L, 0b11111L << 14, 0b11111L << 14, 0xFFFFFFFFFFFE, 0xFFFFFFFFFFFF, 0, 0, 0 }, written.Program);
            Assert.True(written.ChronoRegFlags.HasFlag(NfcCommonFlags.PinEnabled));
        }

        [Fact]
        public void AstroSwitch1281IsWrittenWithItsLocationAndForcedOffTime()
        {
            var device = Phone.NfcTag("1281");
            OpenHub("Astronomical switch 1281");
            Phone.Tap("button_personalize");
            Phone.Tap("\"Daylight saving time\"");
            Phone.Dialog("1");
            Phone.Select("configure1251_pager", 1);
            Phone.Tap("\"Location by\"");
            Phone.Dialog("1");
            // 80° N is out of range and is kept at 75°.
            EnterCoordinate("Latitude", "80");
            EnterCoordinate("Longitude", "9");
            Phone.Tap("\"Time zone\"");
            Phone.Dialog("24");
            Phone.Tap("\"Forced off\"");
            Phone.Type("TimePicker", "23:30");
            Phone.Dialog("positive");
            Write("configure1251_button", "1281");

            var written = new Device1281Data(device.Memory[256..288]);
            Assert.Equal((16, 75, 9, 10, 23 * 60 + 30, 1), (written.Country, written.Lat, written.Lng, written.TimeZone, written.TimeOff, written.LegalTimeZoneIndex));
        }

        [Fact]
        public void AstroSwitch1281SetToUtcPlus12IsReadAndWrittenAtTheLastListedZone()
        {
            var device = Phone.NfcTag("1281");
            // Location by coordinates, time zone +12:00 in 6-minute steps, past the list's last
            // zone of +11:00
            device.Memory[32 + 10] = 16;
            device.Memory[32 + 12] = 120;
            OpenHub("Astronomical switch 1281");
            Phone.Tap("button_read");
            Phone.Nfc("1281");
            CloseWhenDone();
            Phone.Select("configure1251_pager", 1);
            Write("configure1251_button", "1281");

            Assert.Equal(110, new Device1281Data(device.Memory[256..288]).TimeZone);
        }

        [Fact]
        public void Timer12A2StepsAreWrittenAndAStepWithoutTimeIsDropped()
        {
            var device = Phone.NfcTag("12A2");
            OpenHub("Timer 12A2");
            Phone.Tap("button_personalize");
            Phone.Select("configurenfcdevicepager", 3);
            Phone.Tap("timer_new");
            Phone.Tap("timer_new");
            Assert.Single(Phone.Screen().Split('\n'), line => line.Contains("timer_time Button"));
            Phone.Tap("timer_time");
            Phone.Type("TimePicker", "07:30");
            Phone.Dialog("positive");
            Phone.Check("day1");
            Phone.Check("ch2");
            Phone.Select("configurenfcdevicepager", 4);
            Phone.Tap("timer_new");
            Phone.Tap("timer_time");
            Phone.Type("TimePicker", "18:00");
            Phone.Dialog("positive");
            Phone.Tap("pulse_inc");
            Write("configurenfcdevicestepsbtnread", "12A2");

            var written = new Device12AxData(device.Memory[256..478]);
            var onOff = written.GetOnOffSteps().Single();
            var pulse = written.GetPulseSteps().Single();
            Assert.Equal((TimerStepType.On, 450, TimerStepDays.Monday, TimerStepChannel.ChB), (onOff.Type, onOff.Minutes, onOff.Days, onOff.Channel));
            Assert.Equal((18 * 60, 2), (pulse.Minutes, pulse.Duration));
        }

        [Fact]
        public void Multifunction8402IsWrittenOnlyWithFunctionsItsFirmwareRuns()
        {
            var device = Phone.NfcTag("8402");
            OpenHub("Multifunction timer 8402");
            Phone.Tap("button_personalize");
            Phone.Tap("\"Function\"");
            Phone.Dialog("4");
            Phone.Tap("\"Time 1\"");
            Phone.Check("mode3");
            Phone.Type("value1", "2");
            Phone.Type("value2", "5");
            Phone.Dialog("positive");
            Phone.Check("Checkbox");
            Phone.Select("configure1251_pager", 1);
            Phone.Tap("\"Function\"");
            Phone.Dialog("25");
            Phone.Tap("configure1251_button");
            Phone.Nfc("8402");

            Assert.Contains("error TextView \"The firmware of this device does not run function AC.\"", Phone.Screen());
            Assert.All(device.Memory[96..124], x => Assert.Equal(0xFF, x));
            Phone.Tap("error");
            Phone.Tap("\"Function\"");
            Phone.Dialog("3");
            Phone.Tap("configure1251_button");
            Phone.Nfc("8402");
            CloseWhenDone();

            var written = new Device8402Data(device.Memory[96..124], 0xFF);
            Assert.Equal((5, 3, 1250, 1, 4), (written.Ch1Function, written.Ch1Scale1, written.Ch1T1, written.Ch1CountMode, written.Ch2Function));
        }

        [Fact]
        public async Task SavingKeepsTheConfigurationLocallyAndInTheCloud()
        {
            await SignIn(NewEmail());
            OpenHub("Astronomical switch 1281");
            Phone.Tap("button_personalize");
            Phone.Menu("menu_configure_save");
            Phone.Dialog("positive");
            Phone.Menu("menu_configure_save");
            Phone.Type("Name", "Garden");
            Phone.Dialog("positive");
            Until(() => CloudServer.Requests.Any(request => request.StartsWith("/device-configurations ") && request.Contains("Garden")));
            Phone.Back();

            Phone.Select("pager", 1);
            Assert.Equal("Garden", Assert.Single(Phone.Screen().Split('\n'), line => line.Contains("title TextView")).Split(" ⸱ ")[1].TrimEnd('"', '\r'));
        }

        [Fact]
        public void SavedConfigurationOpensWithItsValuesAndIsDeleted()
        {
            OpenHub("Timer 1251");
            Phone.Tap("button_personalize");
            Phone.Tap("\"Programme\"");
            Phone.Dialog("1");
            Phone.Menu("menu_configure_save");
            Phone.Type("Name", "Porch");
            Phone.Dialog("positive");
            Phone.Back();
            Phone.Select("pager", 1);

            Phone.Tap("menu");
            Phone.Dialog("0");
            Assert.IsType<NfcConfigure1251Activity>(Phone.Current);
            Assert.Contains("Text TextView \"Weekly\"", Phone.Screen());
            Phone.Back();
            Phone.Tap("menu");
            Phone.Dialog("2");
            Until(() => !Phone.Screen().Contains("Porch"));
            Assert.DoesNotContain("Porch", Phone.Screen());
        }

        [Fact]
        public async Task SharedConfigurationReachesTheRecipientWhoOpensAndDeletesIt()
        {
            var recipient = NewEmail();
            var code = (await CreateUser(recipient)).GetProperty("sharingCode").GetString();
            await SignIn(NewEmail());
            OpenHub("Timer 12A1");
            Phone.Tap("button_personalize");
            Phone.Menu("menu_configure_save");
            Phone.Type("Name", "Office");
            Phone.Dialog("positive");
            Phone.Back();
            Phone.Select("pager", 1);
            Phone.Tap("menu");
            Phone.Dialog("1");
            Phone.Type("txtCode", code.Substring(1));
            Assert.Contains("Button \"OK\" (disabled)", Phone.Screen());
            Phone.Type("txtCode", code);
            Phone.Dialog("positive");
            Until(() => CloudServer.Requests.Any(request => request.StartsWith("/device-configurations-shared ") && request.Contains(code)));
            var sender = LanviVex.Configuration.UserSharingCode;
            phone.BackToMain();
            SignOut();

            await SignIn(recipient, create: false);
            OpenHub("Timer 12A1");
            Phone.Select("pager", 2);
            Until(() => Phone.Screen().Contains("Shared by " + sender));
            Phone.Tap("name");
            Assert.IsType<NfcConfigure12AxActivity>(Phone.Current);
            Phone.Back();
            Phone.Tap("btnOptions");
            Phone.Dialog("1");
            Until(() => !Phone.Screen().Contains("Shared by " + sender));
            Assert.DoesNotContain("Office", Phone.Screen());
        }

        private static void OpenHub(string device)
        {
            Phone.Tap("\"Devices\"");
            Phone.Tap("\"" + device + "\"");
        }

        private static void EnterCoordinate(string row, string degrees)
        {
            Phone.Tap("\"" + row + "\"");
            Phone.Type("configure_fragment_dialog_weather_edit", degrees);
            Phone.Dialog("positive");
        }

        /// <summary>Presses the write button, holds the phone to the device and sends the configuration.</summary>
        private static void Write(string button, string model)
        {
            Phone.Tap(button);
            Phone.Nfc(model);
            Phone.Tap("send_received_data");
            CloseWhenDone();
        }

        /// <summary>The transfer ends a second after the tag was read; then a tap closes the progress dialog.</summary>
        private static void CloseWhenDone()
        {
            Until(() => Phone.Screen().Contains("body TextView \"Done.\""));
            Phone.Tap("body");
        }

        private static string NewEmail() => Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.org";

        private static async Task<JsonElement> CreateUser(string email)
        {
            using (var client = new HttpClient())
            {
                var reply = await client.PostAsJsonAsync(new Uri(LanviVex.AuthBase, "/_api/v1/auth/mobile/register"), new { username = email, email, password = "secret1" });
                return (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
            }
        }

        private static async Task SignIn(string email, bool create = true)
        {
            if (create)
                await CreateUser(email);
            Phone.Tap("\"Sign in\"");
            Phone.Tap("activityChooserButtonLogin");
            Phone.Type("usernameEdit", email);
            Phone.Type("passwordEdit", "secret1");
            Phone.Tap("loginButton");
            Until(() => LanviVex.IsAuthenticated && Phone.Current is MainActivity);
        }

        private static void SignOut()
        {
            Phone.Tap("\"Settings\"");
            Phone.Tap("\"Sign out\"");
            Phone.Tap("btnLogout");
            Until(() => !LanviVex.IsAuthenticated && Phone.Current is MainActivity);
        }

        private static void Until(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
                Phone.Wait(100);
        }
    }
}
