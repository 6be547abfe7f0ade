/*
 * Puts simulated 1851 sensors in range by address, opens the scan list from the Devices menu, and
 * checks the list and each sensor's configuration screen through the screen dump and the last
 * printed line. Open taps an address in the list and requires the configure screen to appear.
 * Values set on that screen are checked by backing out and opening the sensor again, so what the
 * test sees comes from a fresh open rather than from the screen that made the change.
 */
using Host;
using Xunit;

namespace LantaTix.Tests.App
{
    /// <summary>
    /// The 1851 jobs on simulated sensors put in range; each test uses its own addresses, since the
    /// devices stay in range for the whole run.
    /// </summary>
    [Collection("Phone")]
    public class Ble1851JobsTests
    {
        public Ble1851JobsTests(PhoneFixture phone)
        {
            phone.BackToMain();
        }

        private static void OpenScan()
        {
            Phone.Tap("\"Devices\"");
            Phone.Tap("\"Twilight switch 1851\"");
        }

        private static void Open(string address)
        {
            Phone.Tap("\"" + address + "\"");
            Assert.IsType<BleConfigure1851Activity>(Phone.Current);
        }

        [Fact]
        public void ScanListsTheSensorsInRangeByNameAndOneThatComesLater()
        {
            Phone.AddBleDevice("1851", "C4:BE:84:70:01:01");
            OpenScan();

            // A sensor is listed under the name "18.51" with its address on the next line. The
            // second device is added while the list is open and must appear without reopening the
            // list.
            Assert.Contains("name TextView \"18.51\"\n      info1 TextView \"C4:BE:84:70:01:01\"", Phone.Screen().Replace("\r", ""));

            Phone.AddBleDevice("1851", "C4:BE:84:70:01:02");

            Assert.Contains("info1 TextView \"C4:BE:84:70:01:02\"", Phone.Screen());
        }

        [Fact]
        public void ConfigureWritesLuxDelaySensitivityAndNameAndReopeningReadsThemBack()
        {
            Phone.AddBleDevice("1851", "C4:BE:84:70:02:01");
            OpenScan();
            Open("C4:BE:84:70:02:01");
            // The new sensor's values as first shown: luxValue 200, crepuValue 300 and no relay
            // connected.
            var screen = Phone.Screen();
            Assert.Contains("luxValue TextView \"200\"", screen);
            Assert.Contains("crepuValue TextView \"300\"", screen);
            Assert.Contains("rele TextView \"Relay not connected\"", screen);

            Phone.Seek("lux", 500);
            // One step up from the starting delay, which reads back as "1m 6s"; sensitivity index
            // 2 reads back as "High".
            Phone.Tap("tempoInc");
            Phone.Select("sensi", 2);
            Phone.Tap("rename");
            Phone.Type("EditText", "Garage");
            Phone.Dialog("positive");
            Phone.Back();
            // The list shows the new name as soon as the screen is left.
            Assert.Contains("name TextView \"Garage\"", Phone.Screen());
            Open("C4:BE:84:70:02:01");

            screen = Phone.Screen();
            Assert.Contains("name TextView \"Garage\"", screen);
            Assert.Contains("luxValue TextView \"500\"", screen);
            Assert.Contains("tempoValue TextView \"1m 6s\"", screen);
            Assert.Contains("Text1 TextView \"High\"", screen);
        }

        [Fact]
        public void DemoListsTheTwoSampleSensorsAndOpensOneWithoutRadio()
        {
            Phone.Tap("\"Devices\"");
            Phone.Tap("\"Twilight switch 1851 (demo)\"");
            // The demo list is read only after this wait.
            Phone.Wait(4200);
            var screen = Phone.Screen();
            Assert.Contains("name TextView \"Demo sensor 1\"", screen);
            Assert.Contains("name TextView \"Demo sensor 2\"", screen);

            Phone.Tap("\"Demo sensor 1\"");

            Assert.IsType<BleConfigure1851DemoActivity>(Phone.Current);
            screen = Phone.Screen();
            Assert.Contains("name TextView \"Demo sensor 1\"", screen);
            Assert.Contains("address TextView \"00:11:22:33:44:01\"", screen);
        }

        [Fact]
        public void ALockedSensorTakesChangesOnlyAfterTheRightPin()
        {
            Phone.AddBleDevice("1851", "C4:BE:84:70:03:01");
            OpenScan();
            Open("C4:BE:84:70:03:01");
            Phone.Tap("setpin");
            Phone.Type("EditText", "1234");
            Phone.Dialog("positive");
            Phone.Back();
            // In the list, a star after the name marks a sensor that has a PIN.
            Assert.Contains("name TextView \"18.51*\"", Phone.Screen());

            Open("C4:BE:84:70:03:01");
            // A sensor with a PIN no longer offers the setpin button.
            Assert.DoesNotContain("setpin", Phone.Screen());
            // Changing a value on a locked sensor asks for the PIN in a dialog. With the wrong PIN
            // the change is dropped, so lux still reads 200 on reopening.
            Phone.Seek("lux", 600);
            Phone.Type("EditText", "9999");
            Phone.Dialog("positive");
            // Printed[^1] is the last printed line.
            Assert.Equal("TOAST: Wrong PIN.", Phone.Printed[^1]);
            Phone.Back();
            Open("C4:BE:84:70:03:01");
            Assert.Contains("luxValue TextView \"200\"", Phone.Screen());

            Phone.Seek("lux", 700);
            Phone.Type("EditText", "1234");
            Phone.Dialog("positive");
            Assert.Equal("TOAST: PIN accepted.", Phone.Printed[^1]);
            Phone.Back();
            Open("C4:BE:84:70:03:01");
            Assert.Contains("luxValue TextView \"700\"", Phone.Screen());
        }

        [Fact]
        public void TheScreenClosesWhenTheSensorGoesOutOfRange()
        {
            Phone.AddBleDevice("1851", "C4:BE:84:70:04:01");
            OpenScan();
            Open("C4:BE:84:70:04:01");

            // Taking the sensor out of range while its screen is open must bring the app back to
            // the list.
            Phone.RemoveBleDevice("C4:BE:84:70:04:01");

            Assert.IsType<Ble1851DevicesActivity>(Phone.Current);
        }

        [Fact]
        public void ConnectingToASensorGoneOutOfRangeGivesUpAfterItsRetries()
        {
            Phone.AddBleDevice("1851", "C4:BE:84:70:05:01");
            OpenScan();
            Phone.RemoveBleDevice("C4:BE:84:70:05:01");

            // The address is still listed, so it can be tapped; the connection attempts fail and
            // the app stays on the list.
            Phone.Tap("\"C4:BE:84:70:05:01\"");

            Assert.IsType<Ble1851DevicesActivity>(Phone.Current);
        }
    }
}
