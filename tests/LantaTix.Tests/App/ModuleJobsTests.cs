/*
 * Tests the 13xx relay and 15xx dimmer Bluetooth jobs against simulated modules the phone sees
 * through Phone.AddBleDevice. Most tests first store a plant "Villa" on the test server through
 * its plant update API, holding one device and a master key, and then open that plant's device
 * list in the app. Afterwards, assertions read back the app's screen, its local database or the
 * plant data on the server. Within polls the screen until a text shows, and TakeOver and
 * UpgradeHoldingButton step through the multi-screen pairing and upgrade flows. Dispose takes both
 * module addresses out of range and signs out, so no module or session carries over to the next
 * test.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Host;
using LantaTix.Common;
using Newtonsoft.Json;
using Xunit;
using static LantaTix.Tests.App.AccountJobsTests;
using static LantaTix.Tests.App.PlantJobsTests;

namespace LantaTix.Tests.App
{
    /// <summary>
    /// The 13xx and 15xx module jobs from a signed-in user's plant, on simulated modules put in
    /// range and taken out of range at the end of each test.
    /// </summary>
    [Collection("Phone")]
    public class ModuleJobsTests : IDisposable
    {
        /// <summary>
        /// Kept for Dispose, which needs the fixture to sign out.
        /// </summary>
        private readonly PhoneFixture phone;

        public ModuleJobsTests(PhoneFixture phone)
        {
            this.phone = phone;
            // Each test starts from the main screen whatever the previous test left open.
            phone.BackToMain();
        }

        /// <summary>
        /// Addresses of the two simulated modules; tests add them, and Dispose removes both whether
        /// or not the test used them.
        /// </summary>
        private const string Relay = "05:61:01:00:08:01";
        private const string Dimmer = "05:61:07:00:08:02";

        /// <summary>
        /// xUnit disposes the class instance after each test, so this clean-up runs once per test,
        /// even after a failed one.
        /// </summary>
        public void Dispose()
        {
            Phone.RemoveBleDevice(Relay);
            Phone.RemoveBleDevice(Dimmer);
            SignOut(phone);
        }

        /// <summary>Waits for the app's Bluetooth transactions, which pause seconds around each connection.</summary>
        internal static void Within(int seconds, string shown, bool idle = false)
        {
            // The screen is read again on each check; with idle set, the text must show and
            // "busy_text" must be gone, so a screen still working is not taken as finished.
            Func<bool> done = () => Phone.Screen().Contains(shown) && !(idle && Phone.Screen().Contains("busy_text"));
            // Polls in 100 ms steps; for example, 30 seconds gives up to 300 polls.
            for (int i = 0; i < seconds * 10 && !done(); i++)
                Phone.Wait(100);
            // One last check after the loop, with the screen dump as the message, so a timeout
            // fails and shows what was on the screen.
            Assert.True(done(), Phone.Screen());
        }

        /// <summary>Goes on from the forced upgrade's first step, holding the device's button 1 until the update completes.</summary>
        internal static void UpgradeHoldingButton(string address)
        {
            Phone.Tap("button_right");
            // Button 1 goes down before the update runs and stays down until "Update complete"
            // shows.
            Phone.PressBleButton(address, 1, true);
            Within(30, "Update complete");
            Phone.PressBleButton(address, 1, false);
            // A second tap on the right button moves past the finished update.
            Phone.Tap("button_right");
        }

        /// <summary>Signs in a new user whose plant "Villa" holds the module, with its master key, as another phone left it.</summary>
        private async Task<string> SignInWithModule(string tag, string name, string address)
        {
            // The new user's mobile token authorises the plant update below and the later server
            // reads.
            var token = (await SignInNewUser()).GetProperty("mobileToken").GetString();
            var plant = Guid.NewGuid().ToString();
            // A new plant handle and a device with an empty configuration; the test passes the
            // address in so the app can match the stored device to the simulated module.
            var device = new Device { Handle = Guid.NewGuid().ToString(), PlantHandle = plant, Tag = tag, Name = name, Address = address, Data = new byte[11], Configuration = "{}" };
            // The master key's secret is the 16 bytes 1 through 16, tied to the device by its
            // handle.
            var key = new Key { Type = Key.TypeMaster, Handle = Guid.NewGuid().ToString(), DeviceHandle = device.Handle, Secret = Enumerable.Range(1, 16).Select(x => (byte)x).ToArray() };
            // Plant version 0 with the device and key serialised as a JSON string inside the
            // request.
            await PostJson("/_api/v1.2/plants/update", token, new { handle = plant, version = 0, name = "Villa", data = JsonConvert.SerializeObject(new ApiPlantData { Devices = new[] { device }, Keys = new[] { key } }) });
            // The app then opens the plant list, picks "Villa" and shows its devices, so every
            // caller starts on that device list.
            OpenPlants();
            Phone.Tap("\"Villa\"");
            Phone.Menu("menu_plant_devices");
            return token;
        }

        private static async Task<JsonElement[]> ServerDevices(string token)
        {
            // Single fails the test if no plant or more than one plant is called "Villa".
            var plant = (await ServerPlants(token)).Single(x => x.GetProperty("name").GetString() == "Villa");
            return plant.GetProperty("data").GetProperty("devices").EnumerateArray().ToArray();
        }

        /// <summary>Takes the module over from the overview: the app pairs it as master with the key it holds.</summary>
        private static void TakeOver()
        {
            Phone.Tap("\"Take over\"");
            Phone.Tap("Next");
            Phone.Tap("Next");
            // Pairing can take a minute before the Finish button appears.
            Within(60, "Next Button \"Finish\"");
            Phone.Tap("Next");
        }

        [Fact]
        public async Task PlantModulesShowTheirLiveStateOnlyOnesInRangeOpenAndADeletedOneLeavesTheServer()
        {
            var token = await SignInWithModule("1372", "Living room", Relay);
            // The module is not in range yet, so its status line stays empty.
            Until(() => Phone.Screen().Contains("Living room"));
            Assert.Contains("info2 TextView \"\"", Phone.Screen());

            Phone.Tap("\"Living room\"");
            // A module out of range does not open its overview; the app stays on the device list.
            Assert.IsType<PlantDevicesActivity>(Phone.Current);

            Phone.AddBleDevice("1372", Relay, 16);
            // Button 2 held down shows up in the live status as "Buttons: Off/On".
            Phone.PressBleButton(Relay, 2, true);
            Until(() => Phone.Screen().Contains("Channels: Off/Off  Buttons: Off/On"));
            Assert.Contains("info2 TextView \"Channels: Off/Off  Buttons: Off/On\"", Phone.Screen());

            // Now the module is in range, so the tap opens its overview, where the device is
            // deleted.
            Phone.Tap("\"Living room\"");
            Phone.Tap("\"Delete\"");
            Phone.Dialog("positive");
            Until(() => Phone.Current is PlantDevicesActivity && Phone.Screen().Contains("No devices yet"));
            // Deleting in the app also removes the device from the plant stored on the server.
            Assert.Empty(await ServerDevices(token));
        }

        [Fact]
        public async Task AModuleBelowTheRequiredFirmwareIsUpgradedThenPairedAsMasterAndStored()
        {
            // A new user has the plant "Home 1", found by scanning instead of being stored in
            // advance.
            var token = (await SignInNewUser()).GetProperty("mobileToken").GetString();
            OpenPlants();
            Phone.Tap("\"Home 1\"");
            Phone.Menu("menu_plant_devices");
            Phone.Tap("scanButton");
            // Firmware version 12 is one below the 13 that the app asks for, so the upgrade flow
            // starts.
            Phone.AddBleDevice("1521", Dimmer, 12);
            Phone.Tap("\"15.21\"");
            Within(10, "The device runs version 12 and needs version 13");
            UpgradeHoldingButton(Dimmer);
            Phone.Type("Name", "Hall dimmer");
            Phone.Tap("Next");
            Phone.Tap("Next");
            Within(60, "Next Button \"Finish\"");
            Phone.Tap("Next");

            Assert.IsType<Ble15OverviewActivity>(Phone.Current);
            var database = Platform.GetDatabase(Phone.Current);
            // The device is looked up in the local database by the single plant's handle and the
            // dimmer's address.
            var stored = await database.LoadDeviceByAddress((await database.ListPlants()).Single().Handle, Dimmer);
            // Pairing stored a master key for the device.
            Assert.True(await database.HasMasterKey(stored.Handle));
            Assert.Equal("Hall dimmer", (await ServerPlants(token)).Single().GetProperty("data").GetProperty("devices")[0].GetProperty("Name").GetString());

            Phone.Tap("\"Update firmware\"");
            // After the upgrade the module reports version 13, so no further update is offered.
            Within(10, "The device is up to date (latest version 13).");
            Assert.Contains("Firmware version 13", Phone.Screen());
        }

        [Fact]
        public async Task RelayOverviewRenamesLocallyAndOnTheServerAndResetsOnlyAModuleInRange()
        {
            var token = await SignInWithModule("1372", "Living room", Relay);
            Phone.AddBleDevice("1372", Relay, 16);
            Until(() => Phone.Screen().Contains("Channels: Off/Off"));
            Phone.Tap("\"Living room\"");
            Phone.Tap("\"Name\"");
            Phone.Type("name", "Kitchen");
            // Printed entries before this mark are ignored, so only toasts from the save count.
            var mark = Phone.Printed.Count;
            Phone.Menu("menu_save");
            Shows(mark, "TOAST: Device renamed.");
            // The server copy is renamed asynchronously, so the test polls until its Name reads
            // "Kitchen".
            Until(() => ServerDevices(token).Result.Single().GetProperty("Name").GetString() == "Kitchen");

            // With the module out of range, the reset cannot reach it.
            Phone.RemoveBleDevice(Relay);
            Phone.Tap("\"Reset\"");
            Phone.Dialog("positive");
            Within(30, "PlantDevicesActivity");
            Assert.Contains("name TextView \"Kitchen\"", Phone.Screen());
            // The failed reset keeps the local name and leaves the device on the server.
            Assert.Contains("TOAST: The device operation failed.", Phone.Printed.Skip(mark));
            Assert.Single(await ServerDevices(token));

            Phone.AddBleDevice("1372", Relay, 16);
            Until(() => Phone.Screen().Contains("Channels: Off/Off"));
            Phone.Tap("\"Kitchen\"");
            // With the module back in range, the reset succeeds and removes the device both
            // locally and on the server.
            Phone.Tap("\"Reset\"");
            Phone.Dialog("positive");
            Within(30, "No devices yet");
            Assert.Empty(await ServerDevices(token));
        }

        [Fact]
        public async Task RelayChannelsOfAModuleTakenOverAreWrittenReadBackAndStored()
        {
            var token = await SignInWithModule("1372", "Living room", Relay);
            Phone.AddBleDevice("1372", Relay, 16);
            Until(() => Phone.Screen().Contains("Channels: Off/Off"));
            Phone.Tap("\"Living room\"");
            Phone.Tap("\"Channel 2\"");
            // Before the takeover the app cannot use the master key, so the channel shows an error
            // and no configure button.
            Within(30, "masterKeyProcessingError");
            Assert.DoesNotContain("buttonConfigure", Phone.Screen());

            Phone.Back();
            TakeOver();
            Phone.Tap("\"Channel 2\"");
            Within(30, "buttonConfigure");
            Phone.Tap("buttonConfigure");
            // Option 4, with the t1 slider at 9, is read back below as "DE - Delayed off" and "10
            // s".
            Phone.Select("functionSpinner", 4);
            Phone.Seek("t1", 9);
            Phone.Type("name", "Stairs");
            Phone.Tap("saveButton");
            Within(30, "cell13Name TextView \"Stairs\"");

            Phone.Back();
            Phone.Tap("\"Channel 2\"");
            Within(30, "buttonTest");
            Assert.Contains("functionName TextView \"DE - Delayed off\"", Phone.Screen());
            Assert.Contains("t1Value TextView \"10 s\"", Phone.Screen());
            var configuration = JsonConvert.DeserializeObject<LantaTix.Configurations.Device13xx2ChData>(ServerDevices(token).Result.Single().GetProperty("Configuration").GetString());
            // The server stores the channel's function code, a t1 of 10 matching the "10 s" shown,
            // and the name.
            Assert.Equal((0xa4, 10, "Stairs"), (configuration.Ch2Function, configuration.Ch2T1, configuration.Ch2Name));
        }

        [Fact]
        public async Task DimmerChannelOfAModuleTakenOverIsWrittenReadBackAndStored()
        {
            var token = await SignInWithModule("1521", "Hall dimmer", Dimmer);
            // Version 13 already meets the requirement, so no upgrade is needed before the
            // takeover.
            Phone.AddBleDevice("1521", Dimmer, 13);
            Until(() => Phone.Screen().Contains("Channels: 0%"));
            Phone.Tap("\"Hall dimmer\"");
            TakeOver();
            Phone.Tap("\"Channel\"");
            Within(30, "configure");
            Phone.Tap("configure");
            Phone.Select("spinnerFunction", 3);
            Phone.Seek("seekBarMin", 10);
            Phone.Seek("seekBarRegulation", 15);
            Phone.Check("switchBlackout");
            Phone.Tap("buttonSave");
            // The idle wait makes sure the write has finished before the screen is read.
            Within(60, "test Button", idle: true);

            Phone.Back();
            Phone.Tap("\"Channel\"");
            Within(30, "test Button", idle: true);
            Assert.Contains("functionName TextView \"LED4 - LED 4\"", Phone.Screen());
            // The min slider at 10 shows as 15, and regulation at 15 shows as 16.
            Assert.Contains("dimMin TextView \"15\"", Phone.Screen());
            Assert.Contains("dimRegulation TextView \"16\"", Phone.Screen());
            Assert.Contains("functionBlackout TextView \"Yes\"", Phone.Screen());
            var configuration = JsonConvert.DeserializeObject<LantaTix.Configurations.Device15xxData>(ServerDevices(token).Result.Single().GetProperty("Configuration").GetString());
            // Stored values follow the sliders: min 15, regulation 15 (shown as 16), blackout 1
            // for the checked switch, and function 3.
            Assert.Equal((3, 15, 15, 1), (configuration.Ch1T2Function, configuration.Ch1F1, configuration.Ch1T1DimRegulation, configuration.Ch1T2Blackout));
        }
    }
}
