/*
 * Checks the three packed leading bytes of a Device15xxData channel record: F1, then a byte
 * holding the dimming settings, then a byte holding the function with its memory and blackout
 * settings. It also checks that UpdateDeviceConfiguration followed by Deserialize recovers every
 * value. The second test shows a 1521LED reading its function from its own table.
 */
using System.Linq;
using LantaTix.Common;
using LantaTix.Configurations;
using Xunit;

namespace LantaTix.Tests.Configurations
{
    public class Device15xxDataTests
    {
        [Fact]
        public void ChannelBytesPackDimmingAndFunctionSoThatTheRecordReadsBackTheSame()
        {
            var written = new Device15xxData("1521");
            written.SetF1(1, 15);
            written.SetDimOnoff(1, 2);
            written.SetDimScene(1, 1);
            written.SetDimRegulation(1, 15);
            written.SetFunction(1, Device15xxFunction.GetByCode("1521", 3));
            written.SetMemory(1, true);
            written.SetBlackout(1, true);
            var bytes = written.GetChannelBytes(1);
            // F1 15 is stored as is, then 0x6F for the three dimming settings and 0x33 for
            // function 3 with memory and blackout.
            Assert.Equal(new byte[] { 15, 0x6F, 0x33 }, bytes.Take(3));

            var device = new Device { Tag = "1521", Name = "Hall dimmer" };
            Device15xxData.UpdateDeviceConfiguration(device, 1, new byte[5].Concat(bytes).Concat(new byte[5]).ToArray());
            var read = Device15xxData.Deserialize(device);
            // Memory and blackout come back as 1, and the name comes from the Device.
            Assert.Equal((15, 2, 1, 15, 3, 1, 1, "Hall dimmer"),
                (read.Ch1F1, read.Ch1T1DimOnOff, read.Ch1T1DimScene, read.Ch1T1DimRegulation, read.Ch1T2Function, read.Ch1T2Memory, read.Ch1T2Blackout, read.Ch1Name));
        }

        [Fact]
        public void ALedDimmerStartsOnItsOwnTableAndIgnoresAFunctionOutsideIt()
        {
            var device = new Device { Tag = "1521LED", Name = "Stairs" };
            var record = new byte[32];
            // Offset 5 is the first record byte after the answer's prefix, where F1 sat in the
            // test above, and byte 7 is where the function byte sat.
            record[5] = 40;
            record[7] = 0x70;

            Device15xxData.UpdateDeviceConfiguration(device, 1, record);

            var data = Device15xxData.Deserialize(device);
            // Neither value shows through as written: F1 reads 5 and the function stays 1, whose
            // tag on the LED table is MED.
            Assert.Equal((5, 1, "MED"), (data.Ch1F1, data.Ch1T2Function, data.GetFunction("1521LED", 1).Tag));
            Assert.Equal(1, Device15xxData.GetMinDimmingRate("1521LED"));
        }
    }
}
