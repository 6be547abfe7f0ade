/*
 * Runs a time through each of Device8402Data's six scales, as T1 on channel 1 and T2 on channel 2,
 * then checks the two stored bytes and a full round trip.
 */
using LantaTix.Common;
using LantaTix.Configurations;
using Xunit;

namespace LantaTix.Tests.Configurations
{
    public class Device8402DataTests
    {
        /// <summary>
        /// The stored value goes high byte first. 4560 tenths is 456 s = 0x01C8, so 1 and 200. 3900
        /// tenths is 6 min 30 s, stored as 630 = 0x0276, so 2 and 118.
        /// </summary>
        [Theory]
        [InlineData(1, 123, 0, 123)]      // 12.3 s: seconds * 10 + tenths
        [InlineData(2, 4560, 1, 200)]     // 456 s
        [InlineData(3, 3900, 2, 118)]     // 6 min 30 s: minutes * 100 + seconds
        [InlineData(4, 12000, 0, 20)]     // 20 min
        [InlineData(5, 54000, 0, 130)]    // 1 h 30 min: hours * 100 + minutes
        [InlineData(6, 360000, 0, 10)]    // 10 h
        public void TimesSurviveEachScaleHighByteFirst(int scale, int tenths, byte high, byte low)
        {
            var data = new Device8402Data { Ch1Function = 5, Ch1Scale1 = scale, Ch1T1 = tenths, Ch2Function = 30, Ch2Scale2 = scale, Ch2T2 = tenths, Ch2CountMode = 1, Ch1Pause = 1, Ch2Reset = 1 };

            var bytes = data.GetConfigBytes(NfcCommand.UpdateParameters, null);
            var copy = new Device8402Data(bytes, 0xFF);

            Assert.Equal(Device8402Data.ConfigSize, bytes.Length);
            // With no PIN and no flags, byte 1 is zero.
            Assert.Equal(new byte[] { 128, 0 }, bytes[..2]);
            // Bytes 9 and 10 hold channel 1's T1, and bytes 20 and 21 hold channel 2's T2.
            Assert.Equal(new[] { high, low }, bytes[9..11]);
            Assert.Equal(new[] { high, low }, bytes[20..22]);
            Assert.Equivalent(data, copy, strict: true);
        }
    }
}
