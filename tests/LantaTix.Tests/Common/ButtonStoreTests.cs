/*
 * Tests how FinderDatabase keeps wireless buttons, device buttons, keys and scenarios for one
 * module. Each test instance opens its own SQLite file with a fresh schema, so nothing carries
 * over between tests. Keys are created through Pair, and the assertions check both the lowest free
 * button index per channel and the full round trip of a scenario slot.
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
    public class ButtonStoreTests
    {
        private readonly FinderDatabase db;

        public ButtonStoreTests()
        {
            // A GUID file name gives each test its own empty database; UpgradeSchema with null
            // builds the schema from scratch.
            db = new FinderDatabase(new SQLiteAsyncConnection(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")));
            db.UpgradeSchema(null, "en");
        }

        /// <summary>
        /// Makes a key for module "module" with a zero 16-byte secret, filling in its button
        /// handle, channel and index through the callback before it is stored.
        /// </summary>
        private Task<Key> Pair(string buttonHandle, string type, int channel, int index) =>
            db.CreateKey("module", type, new byte[16], k => { k.DeviceButtonHandle = buttonHandle; k.Channel = channel; k.Index = index; });

        [Fact]
        public async Task WirelessAndFinderButtonsOfAChannelShareOneIndexSpaceAndTheLowestGapIsFree()
        {
            var rocker = await db.CreateEnoceanButton("30SE21500001234+Z" + new string('0', 32), "Rocker", "plant");
            var finder = await db.CreateDevice(new Device { Tag = "1YP2", Address = "05:61:09:00:00:01" }, "plant");
            // With no keys yet, index 1 is free.
            Assert.Equal(1, await db.GetButtonsFreeIndexByDevice("module", 1));

            await Pair(rocker.Handle, Key.TypeEnocean, 1, 1);
            await Pair(finder.Handle, Key.TypeFinderButton, 1, 2);
            await Pair(rocker.Handle, Key.TypeEnocean, 1, 4);
            await Pair(rocker.Handle, Key.TypeEnocean, 2, 3);

            // Channel 1 holds indexes 1, 2 and 4 across both key types, so the lowest gap is 3;
            // channel 2 holds only 3, so 1 is still free there.
            Assert.Equal(3, await db.GetButtonsFreeIndexByDevice("module", 1));
            Assert.Equal(1, await db.GetButtonsFreeIndexByDevice("module", 2));
            await Pair(finder.Handle, Key.TypeFinderButton, 1, 3);
            // Filling 3 leaves 1 to 4 all taken, so the next free index is 5.
            Assert.Equal(5, await db.GetButtonsFreeIndexByDevice("module", 1));
        }

        [Fact]
        public async Task AScenarioIsStoredBySlotWithItsChannelsAndKeysAndDeletingItRemovesTheKeys()
        {
            var virtualButton = await db.CreateVirtualButtonWithName("plant", "Evening");
            // The trailing 32 hex digits are the ones the stored button key secret is later
            // checked against: sixteen 0xA1 bytes.
            var rocker = await db.CreateEnoceanButton("30SE21500001234+Z" + string.Concat(Enumerable.Repeat("A1", 16)), "Rocker", "plant");
            // An empty slot still comes back as an object, with Exists false, for the caller to
            // fill.
            var slot = await db.LoadScenarioByDeviceAndIndex("module", 3);
            Assert.False(slot.Scenario.Exists);
            slot.Scenario.Name = "Evening";
            slot.VirtualButton = virtualButton;
            slot.VirtualButtonKey = Key.FromVirtualButton(virtualButton);
            slot.Button = rocker;
            slot.ButtonKey = Key.FromDeviceButton(rocker, 2);

            // Channel values are stored as camelCase JSON in the scenario's Configuration.
            await db.UpdateScenario(slot, new ScenarioConfiguration { Channel1 = 1, Channel2 = 255 });

            // Asking for 8 slots returns indexes 1 to 8 in order, so slots[2] is the slot at index
            // 3 stored above.
            var slots = await db.ListScenariosByDeviceHandle("module", 8);
            Assert.Equal(Enumerable.Range(1, 8), slots.Select(x => x.Scenario.Index));
            var stored = slots[2];
            Assert.Equal(("Evening", "{\"channel1\":1,\"channel2\":255}"), (stored.Scenario.Name, stored.Scenario.Configuration));
            Assert.Equal(("Evening", "Rocker", 2), (stored.VirtualButton.Name, stored.Button.Name, stored.ButtonKey.Button));
            Assert.Equal(virtualButton.Secret, stored.VirtualButtonKey.Secret);
            Assert.Equal(Enumerable.Repeat((byte)0xa1, 16), stored.ButtonKey.Secret);
            Assert.All(slots.Where(x => x != stored), x => Assert.False(x.Scenario.Exists));

            // Deleting by id must also remove the scenario's virtual-button and wireless-button
            // keys.
            await db.DeleteScenario(stored.Scenario.Id);

            Assert.False((await db.LoadScenarioByDeviceAndIndex("module", 3)).Scenario.Exists);
            Assert.Null(await db.LoadKeyByScenario(stored.Scenario.Handle, Key.TypeScenario));
            Assert.Null(await db.LoadKeyByScenario(stored.Scenario.Handle, Key.TypeEnocean));
        }
    }
}
