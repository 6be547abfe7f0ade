/*
 * Compares DeviceDataAstro's sunrise and sunset with known times. The place comes once from a UK
 * postal area and once from manual coordinates.
 */
using System;
using LantaTix.Common;
using LantaTix.Configurations;
using Xunit;

namespace LantaTix.Tests.Configurations
{
    public class DeviceDataAstroTests
    {
        // Published times for 21 December 2024, in local standard time: Edinburgh by UK postal
        // area, New York by coordinates.
        [Theory]
        [InlineData(NfcDeviceData.CountryUk, "EH", 0, 0, "08:42", "15:40")]
        [InlineData(NfcDeviceData.CountryManual, null, 40, -74, "07:17", "16:32")]
        public void SunriseAndSunsetAreWithinFiveMinutesOfTheTable(int country, string postalCode, int lat, int lng, string sunrise, string sunset)
        {
            // LegalTimeOff keeps the results in standard time, like the table. Lat and Lng are
            // whole degrees and are left zero in the postal-area case.
            var data = new Device12AxData { Country = (byte)country, PostalCode = postalCode, Lat = lat, Lng = lng, ChronoRegFlags = NfcCommonFlags.LegalTimeOff };
            var astro = new DeviceDataAstro(data);
            var day = new DateTime(2024, 12, 21);

            // Duration makes the difference absolute, so early and late results are judged alike.
            Assert.InRange((astro.GetSunrise(day) - day.Add(TimeSpan.Parse(sunrise))).Duration(), TimeSpan.Zero, TimeSpan.FromMinutes(5));
            Assert.InRange((astro.GetSunset(day) - day.Add(TimeSpan.Parse(sunset))).Duration(), TimeSpan.Zero, TimeSpan.FromMinutes(5));
        }
    }
}
