/*
 * Builds a Device12AxData with location, holiday dates and one timer step of each kind. It encodes
 * the data with UpdateProgram, decodes the frame again, and checks both the raw bytes and the
 * steps read back. It then checks that UpdateCalendar sends only the command, flags and clock.
 * Each Replace*Steps call fills its own list, and the frame stores the lists in a fixed order,
 * whatever order they were set in.
 */
using System;
using System.Linq;
using LantaTix.Common;
using LantaTix.Configurations;
using Xunit;

namespace LantaTix.Tests.Configurations
{
    public class Device12AxDataTests
    {
        [Fact]
        public void SetupFrameCarriesLocationAndStepsAndTheClockFrameOnlyTheClock()
        {
            var data = new Device12AxData
            {
                DateAndTime = new DateTime(2024, 12, 24, 23, 59, 58),
                ChronoRegFlags = NfcCommonFlags.LegalTimeEurope,
                Country = NfcDeviceData.CountryUk,
                PostalCode = "G",
                MonthOff = 7, DayOff = 15, MonthOn = 8, DayOn = 31,
            };
            // 1439 minutes is 23:59, the last minute of a day.
            data.ReplacePulseSteps(new[] { new TimerStep { Type = TimerStepType.Pulse, Minutes = 1439, Duration = 90, Channel = TimerStepChannel.ChB, Days = TimerStepDays.Sunday } });
            data.ReplaceOnOffSteps(new[] { new TimerStep { Type = TimerStepType.On, Minutes = 450, Days = TimerStepDays.Monday | TimerStepDays.Friday } });
            data.ReplaceAstroSteps(new[] { new TimerStep { Type = TimerStepType.AstroOff, Offset = -5, Channel = TimerStepChannel.ChB } });

            var setup = data.GetConfiguration(NfcCommand.UpdateProgram, "1234");
            var copy = new Device12AxData(setup);

            // A 22-byte header plus 4 bytes for each of the three steps.
            Assert.Equal(22 + 3 * 4, setup.Length);
            Assert.Equal(new byte[] { 132, (byte)(NfcCommonFlags.LegalTimeEurope | NfcCommonFlags.PinEnabled) }, setup[..2]);
            // Country 6 stores the index of the postal area, "G " (Glasgow) being 38.
            Assert.Equal(new byte[] { 6, 38 }, setup[10..12]);
            // MonthOff, DayOff, MonthOn and DayOn in that order, then 3.
            Assert.Equal(new byte[] { 7, 15, 8, 31, 3 }, setup[17..22]);
            // Steps are stored astro first, then on/off, then pulse.
            Assert.Equal(new byte[] { 0x5F, 0xF5, 0x80, 0xFB }, setup[22..26]);
            Assert.Equal(new[] { TimerStepType.AstroOff, TimerStepType.On, TimerStepType.Pulse }, copy.GetAstroSteps().Concat(copy.GetOnOffSteps()).Concat(copy.GetPulseSteps()).Select(x => x.Type));
            // The astro step's last stored byte, 0xFB, is -5 as a signed byte, and its offset and
            // channel come back intact.
            Assert.Equal((-5, TimerStepChannel.ChB), (copy.GetAstroSteps()[0].Offset, copy.GetAstroSteps()[0].Channel));
            Assert.Equal((450, TimerStepDays.Monday | TimerStepDays.Friday), (copy.GetOnOffSteps()[0].Minutes, copy.GetOnOffSteps()[0].Days));
            Assert.Equal((1439, 90, TimerStepDays.Sunday), (copy.GetPulseSteps()[0].Minutes, copy.GetPulseSteps()[0].Duration, copy.GetPulseSteps()[0].Days));
            // A one-letter postal code comes back padded to two characters.
            Assert.Equal(("G ", 7, 15, 8, 31), (copy.PostalCode, (int)copy.MonthOff, (int)copy.DayOff, (int)copy.MonthOn, (int)copy.DayOn));

            var clock = data.GetConfiguration(NfcCommand.UpdateCalendar, null);
            // Without a PIN, the flags byte has no PinEnabled.
            Assert.Equal(new byte[] { 129, (byte)NfcCommonFlags.LegalTimeEurope }, clock[..2]);
            // clock[4..] being exactly these six bytes shows the clock frame is 10 bytes long.
            Assert.Equal(new byte[] { 23, 59, 58, 24, 12, 24 }, clock[4..]);
        }
    }
}
