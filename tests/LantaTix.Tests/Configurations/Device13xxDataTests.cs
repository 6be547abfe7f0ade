/*
 * Tests the channel record that Device13xx data writes for one- and two-channel modules, and how
 * UpdateDeviceConfiguration stores a record read back into a Device. Read wraps a record in the
 * five leading and five trailing bytes a module answer carries, so GetChannelBytes output can be
 * fed straight back. Which fields reach the record depends on the model tag and function: R is
 * written only for a 13S2, and a channel-1-only function only on channel 1.
 */
using System.Linq;
using System.Text;
using LantaTix.Common;
using LantaTix.Configurations;
using Xunit;

namespace LantaTix.Tests.Configurations
{
    public class Device13xxDataTests
    {
        /// <summary>A channel read as the module answers it: status and four bytes, then the record as written.</summary>
        private static byte[] Read(byte[] record)
        {
            return new byte[5].Concat(record).Concat(new byte[5]).ToArray();
        }

        [Fact]
        public void ChannelBytesCarryOnlyTheTimesTheFunctionUsesAndR13S2Alone()
        {
            var relay = new Device13xx2ChData("1372");
            relay.SetName(1, "Ceiling");
            relay.SetFunction("1372", 1, Device13xxFunction.ByCode[0xa4]);
            relay.SetT(1, 1, 30);
            relay.SetR(1, 5);
            var bytes = relay.GetChannelBytes("1372", 1);
            // Function code, T1 and T2, with function 0xa4 putting the 30 in T1.
            Assert.Equal(new byte[] { 0xa4, 30, 0 }, bytes.Take(3));
            // The name takes 16 bytes from offset 3, in UTF-8 and zero-padded; "Ceiling" is 7
            // bytes, so 9 zeros follow.
            Assert.Equal(Encoding.UTF8.GetBytes("Ceiling").Concat(new byte[9]), bytes.Skip(3).Take(16));
            // R was set to 5 but is not written for a 1372.
            Assert.Equal(0, bytes[19]);

            var sensor = new Device13xx2ChData("13S2");
            sensor.SetT(1, 2, 7);
            sensor.SetR(1, 5);
            // The 13S2 record has function 0xb1 and T1 1 without either being set, with T2 holding
            // the 7 given.
            Assert.Equal(new byte[] { 0xb1, 1, 7 }, sensor.GetChannelBytes("13S2", 1).Take(3));
            // Only the 13S2 stores R, at byte 19.
            Assert.Equal(5, sensor.GetChannelBytes("13S2", 1)[19]);
        }

        [Fact]
        public void AChannel1OnlyFunctionIsWrittenAsNoneOnChannel2()
        {
            var relay = new Device13xx2ChData("1372");
            relay.SetFunction("1372", 1, Device13xxFunction.ByCode[0x02]);
            relay.SetFunction("1372", 2, Device13xxFunction.ByCode[0x02]);

            Assert.Equal(new byte[] { 0x02, 0, 0 }, relay.GetChannelBytes("1372", 1).Take(3));
            // Function 0x02 is kept on channel 1, but channel 2 gets code 0.
            Assert.Equal(0, relay.GetChannelBytes("1372", 2)[0]);
        }

        [Fact]
        public void ARecordReadBackSetsTheChannelItCameFromAndAnUnknownFunctionChangesNothing()
        {
            var written = new Device13xx1ChData();
            written.SetFunction("1321", 1, Device13xxFunction.ByCode[0xa4]);
            written.SetT(1, 1, 10);
            written.SetZeroCrossing(1);
            var device = new Device { Tag = "1321", Name = "Porch" };

            Device13xxData.UpdateDeviceConfiguration(device, 1, Read(written.GetChannelBytes("1321", 1)));
            var single = Device13xx1ChData.Deserialize(device);
            // The record carries no name, so Ch1Name is the Device's own name, Porch.
            Assert.Equal((0xa4, 10, 0, (byte)1, "Porch"), (single.Ch1Function, single.Ch1T1, single.Ch1T2, single.ZeroCrossing, single.Ch1Name));

            var relay = new Device { Tag = "1372" };
            var channel2 = new Device13xx2ChData("1372");
            channel2.SetFunction("1372", 2, Device13xxFunction.ByCode[0xa3]);
            channel2.SetT(2, 2, 44);
            Device13xxData.UpdateDeviceConfiguration(relay, 2, Read(channel2.GetChannelBytes("1372", 2)));
            // An all-zero record for channel 1 leaves Ch1Function at 0xa2, the value reported for
            // a channel that was never set.
            Device13xxData.UpdateDeviceConfiguration(relay, 1, Read(new byte[22]));
            var both = Device13xx2ChData.Deserialize(relay);
            // Ch2T1 reads 1 although only T2 was set on channel 2.
            Assert.Equal((0xa2, 0xa3, 1, 44), (both.Ch1Function, both.Ch2Function, both.Ch2T1, both.Ch2T2));
        }
    }
}
