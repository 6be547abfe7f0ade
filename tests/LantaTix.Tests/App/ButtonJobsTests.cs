using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Host;
using LantaTix.Common;
using Newtonsoft.Json;
using Xunit;
using static LantaTix.Tests.App.AccountJobsTests;
using static LantaTix.Tests.App.ModuleJobsTests;
using static LantaTix.Tests.App.PlantJobsTests;

namespace LantaTix.Tests.App
{
    /// <summary>
    /// The button and scenario jobs from a signed-in user's plant, on a simulated relay, EnOcean
    /// switch and 1YP2 button put in range and taken out of range at the end of each test.
    /// </summary>
    [Collection("Phone")]
    public class ButtonJobsTests : IDisposable
    {
        private const string Relay = "05:61:0B:00:09:01";
        private const string Rocker = "E2:15:00:00:09:02";
        private const string DoorButton = "05:61:09:00:09:03";

        private readonly PhoneFixture phone;

        public ButtonJobsTests(PhoneFixture phone)
        {
            this.phone = phone;
            phone.BackToMain();
        }

        public void Dispose()
        {
            foreach (var address in new[] { Relay, Rocker, DoorButton })
                Phone.RemoveBleDevice(address);
            SignOut(phone);
        }

        /// <summary>
        /// Signs in a new user whose plant "Villa" holds the parts given (made for the plant's
        /// handle), as another phone left them, and opens the plant.
        /// </summary>
        private static async Task<string> SignInWithPlant(Func<string, ApiPlantData> parts)
        {
            var token = (await SignInNewUser()).GetProperty("mobileToken").GetString();
            var plant = Guid.NewGuid().ToString();
            await PostJson("/_api/v1.2/plants/update", token, new { handle = plant, version = 0, name = "Villa", data = JsonConvert.SerializeObject(parts(plant)) });
            OpenPlants();
            Phone.Tap("\"Villa\"");
            return token;
        }

        /// <summary>A part as its last advert left it: a 1YP2 with firmware 5 (its byte 15).</summary>
        private static Device Part(string plant, string tag, string name, string address) =>
            new Device { Handle = Guid.NewGuid().ToString(), PlantHandle = plant, Tag = tag, Name = name, Address = address, Data = new byte[15].Append((byte)5).ToArray(), Configuration = tag == "1YP2" ? null : "{}" };

        private static Key MasterKey(Device device) =>
            new Key { Type = Key.TypeMaster, Handle = Guid.NewGuid().ToString(), DeviceHandle = device.Handle, Secret = Enumerable.Range(1, 16).Select(x => (byte)x).ToArray() };

        private static ApiPlantData WithRelay(string plant, Func<ApiPlantData, ApiPlantData> more = null)
        {
            var relay = Part(plant, "1321", "Hall light", Relay);
            var data = new ApiPlantData { Devices = new[] { relay }, Keys = new[] { MasterKey(relay) } };
            return more?.Invoke(data) ?? data;
        }

        /// <summary>Signs in with the relay and the rocker "Kitchen rocker" in the plant and puts both in range; returns the rocker's label.</summary>
        private static async Task<string> SignInWithTheRockerAndTheRelayInRange()
        {
            Phone.AddBleDevice("ENOCEAN", Rocker);
            var label = Phone.BleDeviceLabel(Rocker);
            await SignInWithPlant(plant => WithRelay(plant, data =>
            {
                data.DeviceButtons = new[] { new DeviceButton { Handle = Guid.NewGuid().ToString(), PlantHandle = plant, Type = DeviceButton.TypeEnocean4, Name = "Kitchen rocker", Data = label } };
                return data;
            }));
            Phone.AddBleDevice("1321", Relay, 20);
            return label;
        }

        private static async Task<JsonElement> ServerPlant(string token) => (await ServerPlants(token)).Single().GetProperty("data");

        [Fact]
        public async Task AScenarioIsWrittenToTheModuleAndStoredItsTestSwitchesTheModuleAndDeleteClearsIt()
        {
            var token = await SignInWithPlant(plant => WithRelay(plant, data =>
            {
                data.VirtualButtons = new[] { new VirtualButton { Handle = Guid.NewGuid().ToString(), PlantHandle = plant, Type = VirtualButton.TypeScenario, Name = "Evening", Secret = new byte[16] } };
                return data;
            }));
            Phone.AddBleDevice("1321", Relay, 20);
            Until(() => Phone.Screen().Contains("Channels: Off/Off"));
            Phone.Tap("\"Hall light\"");
            Phone.Tap("\"Scenarios\"");
            Phone.Tap("\"Scenario 1\"");
            Phone.Type("name", "Evening on");
            Phone.Tap("next");
            Phone.Tap("Next");
            Phone.Tap("\"Evening\"");
            Phone.Select("spinnerChannel1", 0);
            Phone.Tap("buttonNext");
            Phone.Tap("ScenarioDeviceButtonFragmentSkip");
            Within(30, "name TextView \"Evening on\"");
            Until(() => ServerPlant(token).Result.GetProperty("scenarios").GetArrayLength() == 1);
            Assert.Equal("{\"channel1\":1,\"channel2\":255}", ServerPlant(token).Result.GetProperty("scenarios")[0].GetProperty("Configuration").GetString());

            Phone.Tap("\"Evening on\"");
            Phone.Tap("\"Test channel\"");
            Phone.Back();
            Phone.Back();
            Phone.Back();
            Within(5, "Channels: On/Off");

            Phone.Tap("\"Hall light\"");
            Phone.Tap("\"Scenarios\"");
            Phone.Tap("\"Evening on\"");
            var mark = Phone.Printed.Count;
            Phone.Tap("\"Edit\"");
            Phone.Tap("next");
            Phone.Tap("Next");
            Phone.Tap("\"Evening\"");
            Phone.Tap("buttonNext");
            Phone.Tap("ScenarioDeviceButtonFragmentSkip");
            Within(30, "BleScenarioOverviewActivity");
            Assert.DoesNotContain(Phone.Printed.Skip(mark), line => line.StartsWith("CRASH"));
            Phone.Tap("\"Unpair\"");
            Phone.Dialog("positive");
            Within(30, "name TextView \"Scenario 1\"");
            Until(() => ServerPlant(token).Result.GetProperty("scenarios").GetArrayLength() == 0);
        }

        [Fact]
        public async Task AVirtualButtonIsAddedOnlyWithANameRenamedAndDeletedLocallyAndOnTheServer()
        {
            var token = await SignInWithPlant(plant => new ApiPlantData());
            Phone.Menu("menu_plant_devices");
            Phone.Tap("buttonVirtualButtons");
            Phone.Tap("AddButton");
            Phone.Tap("PlantVirtualButtonAddActivitySave");
            Assert.IsType<PlantVirtualButtonAddActivity>(Phone.Current);
            Phone.Type("Name", "All off");
            Phone.Tap("PlantVirtualButtonAddActivitySave");
            Until(() => Phone.Screen().Contains("name TextView \"All off\""));
            Phone.Tap("\"All off\"");
            Assert.IsType<PlantVirtualButtonsActivity>(Phone.Current);

            Phone.Back();
            Phone.Back();
            Phone.Tap("\"All off\"");
            Phone.Tap("\"Name\"");
            Phone.Type("name", "Night");
            Phone.Menu("menu_save");
            Until(() => Phone.Screen().Contains("PlantVirtualButtonOverviewActivity: Night"));
            Until(() => ServerPlant(token).Result.GetProperty("virtualButtons")[0].GetProperty("Name").GetString() == "Night");
            Phone.Tap("\"Remove scenario\"");
            Phone.Dialog("positive");

            Until(() => Phone.Current is PlantPartsActivity && Phone.Screen().Contains("No scenarios yet"));
            Until(() => ServerPlant(token).Result.GetProperty("virtualButtons").GetArrayLength() == 0);
            Assert.Equal(0, ServerPlant(token).Result.GetProperty("virtualButtons").GetArrayLength());
        }

        [Fact]
        public async Task AWirelessButtonIsAddedFromItsQrCodeOnceRenamedAndDeleted()
        {
            var token = await SignInWithPlant(plant => new ApiPlantData());
            Phone.AddBleDevice("ENOCEAN", Rocker);
            var label = Phone.BleDeviceLabel(Rocker);
            Phone.Tap("list_home_icon#2");
            Phone.Tap("button_scan");
            Phone.ShowBarcode(label);
            Assert.Contains("name EditText \"Button 1\"", Phone.Screen());
            Phone.Type("name", "Kitchen rocker");
            Phone.Tap("button_next");
            Until(() => Phone.Screen().Contains("item_title TextView \"Kitchen rocker\""));

            Phone.Tap("list_home_icon#2");
            Phone.Tap("button_scan");
            Phone.ShowBarcode(label);
            Assert.Contains("name EditText \"Kitchen rocker\"", Phone.Screen());
            Phone.Type("name", "Rocker");
            Phone.Tap("button_next");
            Until(() => ServerPlant(token).Result.GetProperty("deviceButtons")[0].GetProperty("Name").GetString() == "Rocker");
            var stored = ServerPlant(token).Result.GetProperty("deviceButtons").EnumerateArray().Single();
            Assert.Equal(label, stored.GetProperty("Data").GetString());

            Phone.Tap("\"Rocker\"");
            Phone.Tap("\"Remove button\"");
            Phone.Dialog("positive");
            Until(() => ServerPlant(token).Result.GetProperty("deviceButtons").GetArrayLength() == 0);
            Assert.Contains("No wireless buttons yet", Phone.Screen());
        }

        [Fact]
        public async Task AWirelessButtonShowsItsPressedRockerAndIsPairedWithTheModuleAndRemoved()
        {
            var label = await SignInWithTheRockerAndTheRelayInRange();
            Phone.Tap("\"Hall light\"");
            Phone.Tap("\"Wireless buttons\"");
            Phone.Tap("list_home_icon");
            Phone.Tap("\"Kitchen rocker\"");
            Phone.PressBleButton(Rocker, 3, true);
            Until(() => Phone.Screen().Contains("button3 Button \"Button 3\" [roundbutton_pressed]"));
            Phone.PressBleButton(Rocker, 3, false);
            Phone.Tap("button3");
            Phone.Tap("next");

            Within(30, "item_subtitle TextView \"Button 3\"");
            var database = Platform.GetDatabase(Phone.Current);
            var relay = await database.LoadDeviceByAddress((await database.ListPlants()).Single().Handle, Relay);
            var key = (await database.ListDeviceButtonsByDevice(relay.Handle, 1)).Single().Item2;
            Assert.Equal((3, 1), (key.Button, key.Index));
            Assert.Equal(Key.ExtractSecret(label, Key.TypeEnocean), key.Secret);

            Phone.Tap("\"Kitchen rocker\"");
            Phone.Tap("\"Unpair\"");
            Phone.Dialog("positive");
            Within(30, "No wireless buttons yet");
            Assert.Empty(await database.ListDeviceButtonsByDevice(relay.Handle, 1));
        }

        [Fact]
        public async Task AWirelessButtonIsPairedWithTheModuleFromTheButtonsWizardWithItsOwnSecret()
        {
            var label = await SignInWithTheRockerAndTheRelayInRange();
            var database = Platform.GetDatabase(Phone.Current);
            var plant = (await database.ListPlants()).Single();
            var relay = await database.LoadDeviceByAddress(plant.Handle, Relay);
            var rocker = (await database.ListDeviceButtonsByPlant(plant.Handle)).Single();
            Phone.Start("BleDeviceConfigureButtonsActivity", $"{Parameters.PlantId}={plant.Id}", $"{Parameters.DeviceId}={relay.Id}", $"{Parameters.ButtonId}={rocker.Id}", $"{Parameters.DeviceChannel}=1");
            Within(10, "Searching for Hall light");
            Phone.Tap("button_right");
            Phone.Tap("fragment_bledevice_chooser_buttons_button3");
            Phone.Tap("button_right");
            Within(30, "button_right Button");

            var key = (await database.ListDeviceButtonsByDevice(relay.Handle, 1)).Single().Item2;
            Assert.Equal(3, key.Button);
            Assert.Equal(Key.ExtractSecret(label, Key.TypeEnocean), key.Secret);
        }

        [Fact]
        public async Task AFinderButtonIsPairedWithTheModuleAndItsModesWrittenAndReadBack()
        {
            await SignInWithPlant(plant => WithRelay(plant, data =>
            {
                var button = Part(plant, "1YP2", "Door button", DoorButton);
                data.Devices = data.Devices.Append(button).ToArray();
                data.Keys = data.Keys.Append(MasterKey(button)).ToArray();
                return data;
            }));
            OpenTheRelaysBluetoothButtons();
            Phone.Tap("\"Door button\"");
            PairDoorButton2WithTheRelay();

            Phone.Back();
            Phone.Back();
            Phone.Tap("\"Door button\"");
            Phone.Tap("\"Configure\"");
            Within(30, "radioButton2UseC");
            Phone.Check("radioButton2UseC");
            Phone.Tap("button_right");
            Phone.PressBleButton(DoorButton, 1, true);
            Phone.PressBleButton(DoorButton, 1, false);
            Within(30, "button_right Button \"Next\"");
            Phone.Tap("button_right");
            Phone.Tap("\"Configure\"");
            Within(30, "radioButton2UseC RadioButton [x]");
            Assert.Contains("radioButton1UseM RadioButton [x]", Phone.Screen());
        }

        [Fact]
        public async Task AFinderButtonAddedFromTheModuleIsPairedThenConfiguredOnTheModule()
        {
            await SignInWithPlant(plant => WithRelay(plant));
            OpenTheRelaysBluetoothButtons();
            Phone.Tap("fab");
            Within(10, "05:61:09:00:09:03");
            Phone.Tap("\"05:61:09:00:09:03\"");
            Within(10, "viewStepNameInputName");
            Phone.Type("EditText", "Door button");
            Phone.Tap("button_right");
            Phone.Tap("button_right");
            Phone.PressBleButton(DoorButton, 1, true);
            Phone.PressBleButton(DoorButton, 1, false);
            Within(30, "button 1YP2 added");
            Phone.Tap("button_right");
            PairDoorButton2WithTheRelay();
        }

        /// <summary>Puts the relay and the door button in range and opens the relay's Bluetooth buttons.</summary>
        void OpenTheRelaysBluetoothButtons()
        {
            Phone.AddBleDevice("1321", Relay, 20);
            Phone.AddBleDevice("1YP2", DoorButton, 5);
            Until(() => Phone.Screen().Contains("Buttons: Off/Off"));
            Phone.Tap("\"Hall light\"");
            Phone.Tap("\"Bluetooth buttons\"");
            Phone.Tap("list_home_icon");
        }

        /// <summary>From the search for the relay, pairs the door button's button 2 as the relay's button 2.</summary>
        void PairDoorButton2WithTheRelay()
        {
            Within(10, "Searching for Hall light");
            Phone.Tap("button_right");
            Phone.PressBleButton(DoorButton, 2, true);
            Assert.Contains("fragment_bledevice_chooser_buttons_button2 Button \"Button 2\" [gui_bledevice_button_filled_done]", Phone.Screen());
            Phone.PressBleButton(DoorButton, 2, false);
            Phone.Tap("fragment_bledevice_chooser_buttons_button2");
            Phone.Tap("button_right");
            Within(30, "button_right Button");
            Phone.Tap("button_right");
            Within(10, "item_subtitle TextView \"Button 2\"");
        }

        [Fact]
        public async Task ANewFinderButtonIsUpgradedGetsItsMasterKeyAndModesAndIsStored()
        {
            var token = await SignInWithPlant(plant => new ApiPlantData());
            Phone.AddBleDevice("1YP2", DoorButton);
            Phone.Tap("list_home_icon#1");
            Within(10, "05:61:09:00:09:03");
            Phone.Tap("\"05:61:09:00:09:03\"");
            Within(10, "The device runs version 0 and needs version 5");
            UpgradeHoldingButton(DoorButton);
            Within(10, "viewStepNameInputName");
            Phone.Type("EditText", "Door button");
            Phone.Tap("button_right");
            Phone.Check("radioOut2");
            Phone.Tap("button_right");
            Phone.PressBleButton(DoorButton, 1, true);
            Phone.PressBleButton(DoorButton, 1, false);
            Within(30, "button 1YP2 added");
            Phone.Tap("button_right");

            var database = Platform.GetDatabase(Phone.Current);
            var stored = await database.LoadDeviceByAddress((await database.ListPlants()).Single().Handle, DoorButton);
            Assert.Equal(("Door button", 5), (stored.Name, stored.FirmwareVersion));
            Assert.True(await database.HasMasterKey(stored.Handle));
            Until(() => ServerPlant(token).Result.GetProperty("devices").GetArrayLength() == 1);
            Assert.Equal("Door button", ServerPlant(token).Result.GetProperty("devices")[0].GetProperty("Name").GetString());

            Phone.Tap("\"Door button\"");
            Phone.Tap("\"Firmware update\"");
            Within(10, "The device is up to date (latest version 5).");
        }
    }
}
