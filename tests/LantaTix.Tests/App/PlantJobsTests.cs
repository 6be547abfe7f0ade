using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Host;
using LantaTix.Common;
using Newtonsoft.Json;
using Xunit;
using static LantaTix.Tests.App.AccountJobsTests;

namespace LantaTix.Tests.App
{
    [Collection("Phone")]
    public class PlantJobsTests : IDisposable
    {
        private readonly PhoneFixture phone;

        public PlantJobsTests(PhoneFixture phone)
        {
            this.phone = phone;
            phone.BackToMain();
        }

        public void Dispose()
        {
            SignOut(phone);
        }

        [Fact]
        public void SignedOutThePlantsFamilyAsksToSignInOrRegister()
        {
            Phone.Tap("\"Devices\"");
            Phone.Tap("\"Plants\"");
            Assert.IsType<PlantsNoLoginActivity>(Phone.Current);

            Phone.Tap("login");
            Assert.IsType<LoginActivity>(Phone.Current);
            Phone.Back();
            Assert.IsType<DevicesActivity>(Phone.Current);

            Phone.Tap("\"Plants\"");
            Phone.Tap("register");
            Assert.Contains("buttonEmail Button", Phone.Screen());
        }

        [Fact]
        public void PlantDetailsWithoutItsPlantCloses()
        {
            Phone.Start("PlantDetailsActivity");
            Assert.IsType<MainActivity>(Phone.Current);
        }

        [Fact]
        public async Task PlantsListCreatesAFirstPlantAndAddsNamedOnesAllOnTheServer()
        {
            await SignInNewUser();
            OpenPlants();

            AddPlant("Garden house");
            var defaultName = "Home " + (await Platform.GetDatabase(Phone.Current).GetPlantsCount() + 1);
            AddPlant("");

            var names = new[] { "Garden house", "Home 1", defaultName };
            Until(() => names.All(name => Phone.Screen().Contains("titleText TextView \"" + name + "\"")));
            var plants = await ServerPlants(LanviVex.Configuration.MobileToken);
            Assert.Equal(names, plants.Select(x => x.GetProperty("name").GetString()).OrderBy(x => x));
            Assert.All(plants, x => Assert.Equal(1, x.GetProperty("version").GetInt32()));
        }

        [Fact]
        public async Task APlantListsItsPartsByKindAndItsMenuOpensSettingsAndSharing()
        {
            var token = (await SignInNewUser()).GetProperty("mobileToken").GetString();
            var handle = Guid.NewGuid().ToString();
            var data = new ApiPlantData {
                Devices = new[] {
                    new Device { Handle = "hall", PlantHandle = handle, Tag = "1321", Name = "Hall light", Address = "C0:11:22:33:44:01", Configuration = "{}" },
                    new Device { Handle = "door", PlantHandle = handle, Tag = "1YP2", Name = "Door button", Address = "C0:11:22:33:44:02" },
                },
                DeviceButtons = new[] { new DeviceButton { Handle = "rocker", PlantHandle = handle, Type = "ENOCEAN", Name = "Kitchen rocker", Data = "E215001234" } },
                VirtualButtons = new[] { new VirtualButton { Handle = "off", PlantHandle = handle, Type = "VIRTUAL", Name = "All off" } },
            };
            await PostJson("/_api/v1.2/plants/update", token, new { handle, version = 0, name = "Villa", data = JsonConvert.SerializeObject(data) });

            OpenPlants();
            Phone.Tap("\"Villa\"");

            Until(() => Phone.Screen().Contains("All off"));
            var screen = Phone.Screen();
            var rows = new[] { "Devices", "Hall light", "Bluetooth buttons", "Door button", "Wireless buttons", "Kitchen rocker", "Scenarios", "All off" }.Select(x => screen.IndexOf("TextView \"" + x + "\"")).ToArray();
            Assert.DoesNotContain(-1, rows);
            Assert.Equal(rows.OrderBy(x => x), rows);

            Phone.Menu("menu_plant_settings");
            Assert.IsType<PlantSettingsActivity>(Phone.Current);
            Phone.Back();
            Phone.Menu("menu_plant_sharing");
            Assert.IsType<PlantSharingActivity>(Phone.Current);
        }

        [Fact]
        public async Task SettingsRenameAndTakeOwnershipLocallyAndOnTheServerOnlyWhereTheRoleAllows()
        {
            await SignInNewUser();
            OpenPlants();
            Phone.Tap("\"Home 1\"");
            Phone.Menu("menu_plant_settings");

            Phone.Type("name", "Villa");
            Phone.Check("setAsOwnerSwitch");
            Assert.Contains("showInDorririaSwitch Switch [x] \"Show on the home screen\" (disabled)", Phone.Screen());
            Phone.Menu("menu_refresh");

            Until(() => Phone.Current is PlantPartsActivity && Phone.Screen().Contains("PlantPartsActivity: Villa"));
            var stored = (await ServerPlants(LanviVex.Configuration.MobileToken)).Single();
            Assert.Equal(("Villa", "OWNER", true), (stored.GetProperty("name").GetString(), stored.GetProperty("role").GetString(), stored.GetProperty("showInHome").GetBoolean()));
            var database = Platform.GetDatabase(Phone.Current);
            var plant = (await database.ListPlants()).Single();
            Assert.Equal(("Villa", "OWNER", true, false), (plant.Name, plant.Role, plant.ShowInHome, plant.IsDirty));

            plant.Role = "USER";
            await database.UpdatePlant(plant);
            var mark = Phone.Printed.Count;
            Phone.Menu("menu_plant_settings");

            Shows(mark, "TOAST: Only the administrator can share this plant.");
            Assert.Contains("setAsOwnerSwitch Switch [ ] \"Make me the owner\" (disabled)", Phone.Screen());
        }

        [Fact]
        public async Task ARefusedOwnershipIsTurnedBackAndNotSavedToTheServer()
        {
            await SignInNewUser();
            OpenPlants();
            var database = Platform.GetDatabase(Phone.Current);
            var plant = (await database.ListPlants()).Single();
            plant.Role = "USER";
            await database.UpdatePlant(plant);
            Phone.Tap("\"Home 1\"");
            Phone.Menu("menu_plant_settings");

            Phone.Check("setAsOwnerSwitch");
            Assert.Contains("setAsOwnerSwitch Switch [ ] \"Make me the owner\" (disabled)", Phone.Screen());
            Phone.Menu("menu_refresh");

            Until(() => Phone.Current is PlantPartsActivity);
            Assert.Equal("TECH", (await ServerPlants(LanviVex.Configuration.MobileToken)).Single().GetProperty("role").GetString());
        }

        [Fact]
        public async Task AHandoverReachesTheServerAndTheRecipientOpensItWithThePinAndReceivesThePlant()
        {
            var recipientEmail = NewEmail();
            var recipientToken = (await CreateUser(recipientEmail, "secret2", "Bruno", "Keller")).GetProperty("mobileToken").GetString();
            var senderEmail = (await SignInNewUser()).GetProperty("email").GetString();
            OpenPlants();
            Phone.Tap("\"Home 1\"");
            Phone.Menu("menu_plant_sharing");
            Phone.Tap("share_plant_btn");

            Phone.Type("given_name", "Bruno");
            Phone.Type("last_name", "Keller");
            var mark = Phone.Printed.Count;
            Phone.Type("email", senderEmail);
            Shows(mark, "TOAST: You cannot share a plant with yourself.");
            Assert.Contains("next_btn Button \"Next\" (disabled)", Phone.Screen());
            Phone.Type("email", recipientEmail);
            Phone.Tap("next_btn");
            Phone.Tap("next_btn");
            Phone.Type("pin", "246");
            Assert.Contains("next_btn Button \"Next\" (disabled)", Phone.Screen());
            Phone.Type("pin", "24680");
            Phone.Tap("next_btn");
            Phone.Tap("next_btn");

            Until(() => Phone.Screen().Contains("description TextView \"" + recipientEmail + "\""));
            Assert.IsType<PlantSharingActivity>(Phone.Current);

            var handover = (await Get("/_api/v1.2/plants/handovers", recipientToken)).GetProperty("plantsShared").EnumerateArray().Single();
            var opened = HandoverRecipient.Open(handover.GetProperty("pinHash").GetString(), "24680", handover.GetProperty("pinSalt").GetString());
            Assert.NotNull(JsonConvert.DeserializeObject<ApiPlantData>(opened).Devices);
            await PostJson("/_api/v1.2/plants/handovers/" + handover.GetProperty("handle").GetString() + "/accept", recipientToken, new { });

            SignOut(phone);
            SignIn(recipientEmail, "secret2");
            Until(() => Phone.Current is MainActivity);
            OpenPlants();
            var plant = (await Platform.GetDatabase(Phone.Current).ListPlants()).Single();
            Assert.Equal(("Home 1", "OWNER"), (plant.Name, plant.Role));
        }

        [Fact]
        public async Task SharingWithOnesOwnAccountSendsTheHandoverAndListsItAsWaiting()
        {
            var user = await SignInNewUser();
            OpenPlants();
            Phone.Tap("\"Home 1\"");
            Phone.Menu("menu_plant_share");
            Until(() => Phone.Screen().Contains("email EditText \"" + user.GetProperty("email").GetString() + "\""));
            Phone.Tap("next_btn");
            Phone.Tap("skip_pin_btn");
            Phone.Tap("next_btn");

            Until(() => Phone.Current is PlantPartsActivity);
            var handover = (await Get("/_api/v1.2/plants/handovers", user.GetProperty("mobileToken").GetString())).GetProperty("plantsShared").EnumerateArray().Single();
            Assert.False(handover.GetProperty("hasPin").GetBoolean());
            Phone.Menu("menu_plant_share");
            Until(() => Phone.Screen().Contains(", waiting\""));
            Assert.IsType<PlantSharingActivity>(Phone.Current);
        }

        internal static async Task<JsonElement> SignInNewUser()
        {
            var email = NewEmail();
            var user = await CreateUser(email, "secret1", "Ana", "Novak");
            SignIn(email, "secret1");
            Until(() => Phone.Current is MainActivity);
            return user;
        }

        internal static void OpenPlants()
        {
            Phone.Tap("\"Devices\"");
            Phone.Tap("\"Plants\"");
            Until(() => Phone.Screen().Contains("titleText TextView"));
        }

        private static void AddPlant(string name)
        {
            Phone.Tap("buttonAdd");
            Phone.Type("name", name);
            Phone.Menu("menu_save");
        }

        internal static async Task<JsonElement[]> ServerPlants(string token)
        {
            return (await PostJson("/_api/v1.2/plants/check", token, new { plants = new object[0] })).GetProperty("plants").EnumerateArray().ToArray();
        }

        internal static async Task<JsonElement> PostJson(string path, string token, object body)
        {
            using (var client = new HttpClient())
                return await Data(await client.PostAsJsonAsync(new Uri(LanviVex.AppsBase, path + "?token=" + token), body));
        }

        private static async Task<JsonElement> Get(string path, string token)
        {
            using (var client = new HttpClient())
                return await Data(await client.GetAsync(new Uri(LanviVex.AppsBase, path + "?token=" + token)));
        }

        private static async Task<JsonElement> Data(HttpResponseMessage reply)
        {
            return (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
        }
    }
}
