using System;

namespace LantaTix.Common
{
    /// <summary>
    /// Sunrise and sunset as clock times at a place in degrees, north and east positive. The clock
    /// is that of the longitude's zone, an hour for every 15 degrees, plus an hour of daylight
    /// saving.
    /// </summary>
    public class SunCalculator
    {
        private readonly double longitude;
        private readonly double latitude;
        private readonly double offsetMinutes;

        public SunCalculator(double longitude, double latitude, bool isDaylightSavingTime)
        {
            this.longitude = longitude;
            this.latitude = latitude;
            this.offsetMinutes = (Math.Round(longitude / 15) + (isDaylightSavingTime ? 1 : 0)) * 60;
        }

        // Ephemeris takes longitude positive west.
        public DateTime CalculateSunRise(DateTime date)
        {
            return date.Date.AddMinutes(Ephemeris.GetSunriseUTC(Ephemeris.GetJD(date.Year, date.Month, date.Day), latitude, -longitude) + offsetMinutes);
        }

        public DateTime CalculateSunSet(DateTime date)
        {
            return date.Date.AddMinutes(Ephemeris.GetSunsetUTC(Ephemeris.GetJD(date.Year, date.Month, date.Day), latitude, -longitude) + offsetMinutes);
        }
    }
}
