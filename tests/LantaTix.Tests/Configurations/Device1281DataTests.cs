/*
 * Checks that a Device1281Data with every astronomical and holiday field set comes back unchanged
 * from its own NFC bytes, apart from the clock. It also pins the command byte 128, the flags byte,
 * the clock layout and the CRC held in bytes 2 and 3.
 */
using System;
using LantaTix.Common;
using LantaTix.Configurations;
using Xunit;

namespace LantaTix.Tests.Configurations
{
    public class Device1281DataTests
    {
        [Fact]
        public void ConfigurationSurvivesTheNfcBytesRoundTrip()
        {
            // The negative TimeZone, Lat, OffsetDawn and TimeOn values check that signed fields
            // keep their sign through the bytes.
            var data = new Device1281Data
            {
                DateAndTime = new DateTime(2024, 3, 9, 17, 45, 30),
                ChronoRegFlags = NfcCommonFlags.PinEnabled | NfcCommonFlags.LegalTimeEurope | NfcCommonFlags.Holiday,
                Country = Device1281Data.CountryUk,
                PostalCode = "SW",
                TimeZone = -4,
                Lat = -3412,
                Lng = 15108,
                OffsetDawn = -2,
                OffsetDusk = 3,
                TimeOff = 276,
                TimeOn = -5,
                HolidayMonthOff = 8,
                HolidayDayOff = 1,
                HolidayMonthOn = 8,
                HolidayDayOn = 21,
            };

            var bytes = data.GetConfigBytes(NfcCommand.UpdateAstro, "1234");
            var copy = new Device1281Data(bytes);

            Assert.Equal(new byte[] { 128, (byte)data.ChronoRegFlags }, bytes[..2]);
            // Hour, minute, second, year 24, month 3 and day 9 for 17:45:30 on 9 March 2024,
            // followed by 6 and 99.
            Assert.Equal(new byte[] { 17, 45, 30, 24, 3, 9, 6, 99 }, bytes[4..12]);
            // The CRC covers the PIN bytes (34, 12) before it replaces them.
            var signed = (byte[])bytes.Clone();
            // PIN "1234" goes in as 34 and then 12, the last two digits first.
            signed[2] = 34;
            signed[3] = 12;
            // The CRC is taken over the frame with the PIN bytes in place and then stored over
            // those same two bytes, read here with GetInt16.
            Assert.Equal(BitUtils.CRC16(signed), (ushort)BitUtils.GetInt16(bytes, 2));
            // The clock is written but not read back.
            copy.DateAndTime = data.DateAndTime;
            // strict: true makes every public member count, so any field the constructor does not
            // read back fails the test.
            Assert.Equivalent(data, copy, strict: true);
        }
    }
}
