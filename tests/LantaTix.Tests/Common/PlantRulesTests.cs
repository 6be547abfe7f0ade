/*
 * Checks how plants, their parts and their shares are merged from server data into the local
 * database, how handover data is sealed with a PIN, and how role, access policy and dates decide
 * what a plant allows. Each database test uses a new SQLite file with a fresh schema from
 * NewDatabase.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LantaTix.Common;
using SQLite;
using Xunit;

namespace LantaTix.Tests.Common
{
    public class PlantRulesTests
    {
        static FinderDatabase NewDatabase()
        {
            var database = new FinderDatabase(new SQLiteAsyncConnection(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")));
            database.UpgradeSchema(null, "en");
            return database;
        }

        [Fact]
        public async Task ServerPlantTakesOverVersionRoleAndPartsAndClearsTheLocalChange()
        {
            var database = NewDatabase();
            var plant = await database.CreatePlant(null, "Home 1");
            // A local device missing from the server data, which the update must remove.
            await database.CreateDevice(plant.Handle, "left-out");
            var hall = new Device { Handle = "hall", Tag = "1321", Name = "Hall", PlantHandle = plant.Handle };
            var updater = new PlantUpdater(database);

            // Hall is listed twice, but only one row is expected, so duplicate handles end up as
            // one device.
            var updated = await updater.Update(
                new ApiPlant { Handle = plant.Handle, Version = 4, Name = "Villa", Status = "ACTIVE", Role = "OWNER", HasOwner = true },
                new ApiPlantData { Devices = new[] { hall, hall } });

            Assert.Equal((4, "Villa", "OWNER", false), (updated.Version, updated.Name, updated.Role, updated.IsDirty));
            Assert.Equal(new[] { "hall" }, (await database.ListDevicesByPlant(plant.Handle)).Select(x => x.Handle));

            // Deleting the plant must also delete its devices.
            await updater.Delete(new ApiPlant { Handle = plant.Handle });
            Assert.Empty(await database.ListPlants());
            Assert.Empty(await database.ListDevicesByPlant(plant.Handle));
        }

        [Fact]
        public async Task SharesOfThePlantAreMergedKeepingKnownDatesAndDroppingTheUnlisted()
        {
            var database = NewDatabase();
            var sharedOn = new DateTime(2024, 5, 1, 10, 0, 0);
            var updater = new PlantSharedUpdater(database);
            await updater.Update("p1", new[] {
                new ApiPlantShared { PlantHandle = "p1", PlantName = "Villa", Handle = "old", Status = "PENDING", SharedOn = sharedOn },
                new ApiPlantShared { PlantHandle = "p1", PlantName = "Villa", Handle = "s1", Status = "PENDING", SharedOn = sharedOn },
            });

            var acceptedOn = sharedOn.AddDays(1);
            // The second update for p1 no longer lists "old", leaves out SharedOn for s1, and
            // includes a share of another plant.
            await updater.Update("p1", new[] {
                new ApiPlantShared { PlantHandle = "p1", PlantName = "Villa", Handle = "s1", Status = "ACCEPTED", AcceptedOn = acceptedOn },
                new ApiPlantShared { PlantHandle = "p2", PlantName = "Other", Handle = "s2", Status = "PENDING", SharedOn = sharedOn },
            });

            var share = Assert.Single(await database.ListPlantsShared("p1"));
            // s1 keeps its first SharedOn and takes AcceptedOn as its LastUpdate; "old" is dropped
            // and the p2 entry is not stored by an update for p1.
            Assert.Equal(("s1", "ACCEPTED", sharedOn, acceptedOn, acceptedOn), (share.Handle, share.Status, share.SharedOn, share.AcceptedOn, share.LastUpdate));
            Assert.Empty(await database.ListPlantsShared("p2"));
        }

        [Fact]
        public void HandoverDataOpensOnlyWithItsPin()
        {
            var salt = Enumerable.Range(1, 16).Select(x => (byte)x).ToArray();
            var data = "{\"devices\":[{\"handle\":\"hall\"}]}";

            // The returned Salt is the Base64 text of the given bytes, which Open takes back
            // together with the PIN.
            var encoded = ApiSupport.EncodeData(data, "24680", salt);

            Assert.Equal(Convert.ToBase64String(salt), encoded.Salt);
            Assert.Equal(data, HandoverRecipient.Open(encoded.Data, "24680", encoded.Salt));
            // A wrong PIN gives back different text rather than throwing.
            Assert.NotEqual(data, HandoverRecipient.Open(encoded.Data, "13579", encoded.Salt));
        }

        /// <summary>
        /// Rows give role, policy, start and end in days from now, and whether the plant has an
        /// owner; the last three columns are the expected tech validity, owner/home rights and
        /// handover right. "forever" passes even with an end date in the past, while "interval"
        /// fails if access starts tomorrow, ended yesterday or has no start. With an owner, a TECH
        /// user loses only the handover right. OWNER gains only the owner and home rights, and USER
        /// gains nothing.
        /// </summary>
        [Theory]
        [InlineData("TECH", "forever", null, -1, false, true, true, true)]
        [InlineData("TECH", "interval", -2, 2, false, true, true, true)]
        [InlineData("TECH", "interval", -2, 2, true, true, true, false)]
        [InlineData("TECH", "interval", 1, 2, false, false, false, false)]
        [InlineData("TECH", "interval", -2, -1, false, false, false, false)]
        [InlineData("TECH", "interval", null, 2, false, false, false, false)]
        [InlineData("OWNER", "interval", 1, 2, true, false, true, false)]
        [InlineData("USER", "forever", -1, 1, false, false, false, false)]
        public void AccessDatesAndRoleDecideTechOwnershipHomeAndHandover(string role, string policy, int? fromDays, int? toDays, bool hasOwner,
            bool isValidTech, bool canBecomeOwnerAndShowInHome, bool canHandover)
        {
            var plant = new Plant {
                Role = role, AccessPolicy = policy, HasOwner = hasOwner,
                AccessFrom = fromDays == null ? null : DateTime.Now.AddDays(fromDays.Value),
                AccessTo = DateTime.Now.AddDays(toDays ?? 0),
            };

            Assert.Equal(isValidTech, plant.IsValidTech);
            Assert.Equal(canBecomeOwnerAndShowInHome, plant.CanBecomeOwner);
            Assert.Equal(canBecomeOwnerAndShowInHome, plant.CanShowInHome);
            Assert.Equal(canHandover, plant.CanHandover);
        }
    }
}
