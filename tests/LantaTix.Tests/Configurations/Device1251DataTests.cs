/*
 * Encodes a Device1251Data with GetConfigBytes, decodes the bytes again, and checks the command
 * byte, flags, clock and program layout. The NfcCommand passed in, not IsProgramWeekly, decides
 * whether ProgWeekly is set. A non-null PIN adds PinEnabled.
 */
using System;
using LantaTix.Common;
using LantaTix.Configurations;
using Xunit;

namespace LantaTix.Tests.Configurations
{
    public class Device1251DataTests
    {
        [Fact]
        public void ProgrammesKeepTheirSlotsAndTheCommandDecidesDailyOrWeekly()
        {
            var data = new Device1251Data { DateAndTime = new DateTime(2025, 1, 31, 6, 5, 4), ChronoRegFlags = NfcCommonFlags.LegalTimeBrazil };
            // Each slot differs only in its lowest byte, which makes the stored order visible.
            for (var day = 0; day < 8; day++)
                data.Program[day] = 0x0000F0F0F0F0F0F0L + day;

            var weekly = data.GetConfigBytes(NfcCommand.UpdateProgWeekly, "0042");
            var copy = new Device1251Data(weekly);

            Assert.Equal(new byte[] { 131, (byte)(NfcCommonFlags.LegalTimeBrazil | NfcCommonFlags.ProgWeekly | NfcCommonFlags.PinEnabled) }, weekly[..2]);
            // Hour, minute, second, two-digit year, month and day.
            Assert.Equal(new byte[] { 6, 5, 4, 25, 1, 31 }, weekly[4..10]);
            // Slot 6 is stored first and slot 0 last.
            Assert.Equal(new byte[] { 0xF6, 0xF0, 0xF0, 0xF0, 0xF0, 0xF0 }, weekly[10..16]);
            // Each slot takes 6 bytes, lowest byte first: slot 6 sits at bytes 10 to 15 and slot 0
            // at bytes 52 to 57.
            Assert.Equal(new byte[] { 0xF0, 0xF0, 0xF0, 0xF0, 0xF0, 0xF0 }, weekly[52..58]);
            Assert.Equal(data.Program, copy.Program);
            Assert.Equal(1, copy.ProgramIndex);

            data.IsProgramWeekly = true;
            var daily = data.GetConfigBytes(NfcCommand.UpdateProgDaily, null);
            // IsProgramWeekly is true, yet the daily command leaves ProgWeekly clear, and with a
            // null PIN there is no PinEnabled.
            Assert.Equal(new byte[] { 130, (byte)NfcCommonFlags.LegalTimeBrazil }, daily[..2]);
        }
    }
}
