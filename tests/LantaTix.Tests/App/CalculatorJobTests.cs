/*
 * Drives the calculator screen through a dark-hours job for a location, a time zone and one month,
 * and reads the totals from the footer. The constructor returns the shared phone to its main
 * screen so the test starts from a known place. Enter selects a list row, types into the row's
 * editor and confirms the dialog. The test then turns the setting on and feeds a letter latitude
 * to show that the value is refused and the earlier one is kept.
 */
using Host;
using Xunit;

namespace LantaTix.Tests.App
{
    [Collection("Phone")]
    public class CalculatorJobTests
    {
        public CalculatorJobTests(PhoneFixture phone)
        {
            phone.BackToMain();
        }

        /// <summary>
        /// Selects the row, types into the named field and confirms with the dialog's positive
        /// button.
        /// </summary>
        static void Enter(int row, string field, string value)
        {
            Phone.Select("ListView", row);
            Phone.Type(field, value);
            Phone.Dialog("positive");
        }

        [Fact]
        public void DarkHoursForCoordinatesAndAMonthAndAForcedOffTimeWithALetterLatitudeRefused()
        {
            Phone.Start("CalculatorActivity");
            Phone.Select("ListView", 0);
            Phone.Dialog("1");
            Enter(3, "configure_fragment_dialog_weather_edit", "48");
            Enter(4, "configure_fragment_dialog_weather_edit", "16");
            Phone.Select("ListView", 5);
            Phone.Dialog("24");
            Enter(6, "DatePicker", "2026-01-01");
            Enter(7, "DatePicker", "2026-01-31");

            // With the checkbox still off, both totals match and nothing is saved.
            Assert.Equal("Hours on: 452.8 without settings, 452.8 with settings, 0.0 saved", ((Android.Widget.TextView)Phone.Find("configure_device_footer_total")).Text);

            Phone.Check("Checkbox#0");
            // The letter latitude is refused, so the totals below still come from 48° and differ
            // only by the checked setting: 452.8 − 223.8 = 229.0 saved.
            Enter(3, "configure_fragment_dialog_weather_edit", "abc");

            var screen = Phone.Screen();
            Assert.Contains("Text TextView \"48° N\"", screen);
            Assert.Contains("GMT+1:00", screen);
            Assert.Contains("Hours on: 452.8 without settings, 223.8 with settings, 229.0 saved", screen);
        }
    }
}
