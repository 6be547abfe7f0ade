/*
 * Computes sunrise and sunset times from a date and a position using solar-position series in
 * Julian centuries. GetJD turns a calendar date into a day number. The public sunrise and sunset
 * methods convert that number to centuries, derive the equation of time and the solar declination,
 * and get the event time in minutes after 00:00 UTC from the hour angle. Each runs the calculation
 * twice, the second time at the instant estimated by the first, to refine the result. Angles pass
 * between helpers in degrees and are converted to radians only around trigonometric calls.
 */
using System;

namespace LantaTix.Common
{
    public static class Ephemeris
    {
        /// <summary>
        /// Returns minutes from 00:00 UTC, counted from noon (720) and shifted 4 minutes per degree
        /// of delta, since 1440 minutes span 360 degrees. When the sun never reaches the 90.833
        /// degree zenith that day, the hour angle is NaN and so is the result.
        /// </summary>
        public static double GetSunriseUTC(double jd, double latitude, double longitude)
        {
            double t = Ephemeris.GetTimeJulianCent(jd);
            double eqTime = Ephemeris.GetEquationOfTime(t);
            double solarDec = Ephemeris.GetSunDeclination(t);
            double hourAngle = Ephemeris.GetHourAngleSunrise(latitude, solarDec);
            double delta = longitude - Ephemeris.RadToDeg(hourAngle);
            double timeDiff = 4 * delta;
            double timeUTC = 720 + timeDiff - eqTime;

            // Second pass: converts t back to a day number, adds the first estimate as a fraction
            // of a day (timeUTC / 1440) and repeats the same steps at that instant.
            double newt = Ephemeris.GetTimeJulianCent(Ephemeris.GetJDFromJulianCent(t) + timeUTC / 1440);

            eqTime = Ephemeris.GetEquationOfTime(newt);
            solarDec = Ephemeris.GetSunDeclination(newt);
            hourAngle = Ephemeris.GetHourAngleSunrise(latitude, solarDec);
            delta = longitude - Ephemeris.RadToDeg(hourAngle);
            timeDiff = 4 * delta;
            timeUTC = 720 + timeDiff - eqTime;
            return timeUTC;
        }

        /// <summary>
        /// Same two-pass scheme as GetSunriseUTC; only the hour angle is negated, which raises
        /// delta and puts the time after noon.
        /// </summary>
        public static double GetSunsetUTC(double jd, double latitude, double longitude)
        {
            double t = GetTimeJulianCent(jd);
            double eqTime = GetEquationOfTime(t);
            double solarDec = GetSunDeclination(t);
            double hourAngle = GetHourAngleSunset(latitude, solarDec);
            double delta = longitude - RadToDeg(hourAngle);
            double timeDiff = 4 * delta;
            double timeUTC = 720 + timeDiff - eqTime;

            double newt = Ephemeris.GetTimeJulianCent(Ephemeris.GetJDFromJulianCent(t) + timeUTC / 1440);
            eqTime = GetEquationOfTime(newt);
            solarDec = GetSunDeclination(newt);
            hourAngle = GetHourAngleSunset(latitude, solarDec);
            delta = longitude - RadToDeg(hourAngle);
            timeDiff = 4 * delta;
            timeUTC = 720 + timeDiff - eqTime;
            return timeUTC;
        }


        //
        // Internal math funtions
        //

        private static double DegToRad(double deg)
        {
            return (Math.PI * deg / 180.0);
        }

        private static double RadToDeg(double rad)
        {
            return (180.0 * rad / Math.PI);
        }

        /// <summary>
        /// Result is in degrees: 23 degrees 26 arcminutes plus secs arcseconds. At t = 0, secs is
        /// 21.448, giving about 23.4393 degrees.
        /// </summary>
        private static double GetMeanObliquityOfEcliptic(double t)
        {
            double secs = 21.448 - t * (46.8150 + t * (0.00059 - t * (0.001813)));
            return 23.0 + (26.0 + (secs / 60.0)) / 60.0;
        }

        /// <summary>
        /// Wraps the longitude into 0..360 degrees; values of exactly 0 or 360 are left as they
        /// are.
        /// </summary>
        private static double GetGeomMeanLongSun(double t)
        {
            double l0 = 280.46646 + t * (36000.76983 + 0.0003032 * t);
            while (l0 > 360.0)
            {
                l0 -= 360.0;
            }
            while (l0 < 0.0)
            {
                l0 += 360.0;
            }
            return l0;
        }

        private static double GetGeomMeanAnomalySun(double t)
        {
            return 357.52911 + t * (35999.05029 - 0.0001537 * t);
        }

        private static double GetObliquityCorrection(double t)
        {
            double eo = GetMeanObliquityOfEcliptic(t);
            double omega = 125.04 - 1934.136 * t;
            return eo + 0.00256 * Math.Cos(DegToRad(omega)); ;
        }

        private static double GetEccentricityEarthOrbit(double t)
        {
            return 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
        }

        /// <summary>
        /// Returns minutes: the series value is in radians, so it is converted to degrees and
        /// multiplied by 4 minutes per degree.
        /// </summary>
        private static double GetEquationOfTime(double t)
        {
            double epsilon = GetObliquityCorrection(t);
            double l0 = GetGeomMeanLongSun(t);
            double e = GetEccentricityEarthOrbit(t);
            double m = GetGeomMeanAnomalySun(t);

            double y = Math.Tan(DegToRad(epsilon) / 2.0);
            y *= y;

            double sin2l0 = Math.Sin(2.0 * DegToRad(l0));
            double sinm = Math.Sin(DegToRad(m));
            double cos2l0 = Math.Cos(2.0 * DegToRad(l0));
            double sin4l0 = Math.Sin(4.0 * DegToRad(l0));
            double sin2m = Math.Sin(2.0 * DegToRad(m));

            double etime = y * sin2l0 - 2.0 * e * sinm + 4.0 * e * y * sinm * cos2l0
                    - 0.5 * y * y * sin4l0 - 1.25 * e * e * sin2m;

            return RadToDeg(etime) * 4.0;
        }

        /// <summary>
        /// Julian centuries of 36525 days counted from day 2451545.0; GetJDFromJulianCent is its
        /// exact inverse.
        /// </summary>
        private static double GetTimeJulianCent(double jd)
        {
            return (jd - 2451545.0) / 36525.0;
        }

        private static double GetJDFromJulianCent(double t)
        {
            return t * 36525.0 + 2451545.0;
        }

        /// <summary>
        /// All the arithmetic is integer, so each division truncates before the sum becomes a
        /// double. January and February count as months 13 and 14 of the previous year, so the leap
        /// day falls at the end of the shifted year. Example: 1 January 2000 becomes month 13 of
        /// 1999 and yields 1 + 306 + 729635 + 499 - 19 + 4 + 1721119 = 2451545, which
        /// GetTimeJulianCent maps to t = 0.
        /// </summary>
        public static double GetJD(int year, int month, int day)
        {
            if (month <= 2)
            {
                month += 12;
                year -= 1;
            }

            return day + ((153 * month) - 457) / 5 + 365 * year + year / 4 - year / 100 + year / 400 + 1721119; // julian day
        }

        private static double GetSunTrueLong(double t)
        {
            double l0 = GetGeomMeanLongSun(t);
            double c = GetSunEqOfCenter(t);
            return l0 + c;
        }

        private static double GetSunApparentLong(double t) 
        {
            double O = GetSunTrueLong(t);
            double omega = 125.04 - 1934.136 * t;
            return O - 0.00569 - 0.00478 * Math.Sin(DegToRad(omega));
        }

        /// <summary>
        /// Declination in degrees, computed as asin(sin(obliquity) * sin(apparent longitude)).
        /// </summary>
        private static double GetSunDeclination(double t) 
        {
            double e = GetObliquityCorrection(t);
            double lambda = GetSunApparentLong(t);
            return RadToDeg(Math.Asin(Math.Sin(DegToRad(e)) * Math.Sin(DegToRad(lambda))));
        }

        private static double GetSunEqOfCenter(double t) 
        {
            double m = DegToRad(GetGeomMeanAnomalySun(t));
            double sinm = Math.Sin(m);
            double sin2m = Math.Sin(m + m);
            double sin3m = Math.Sin(m + m + m);
            return sinm * (1.914602 - t * (0.004817 + 0.000014 * t)) + sin2m * (0.019993 - 0.000101 * t) + sin3m * 0.000289;
        }

        /// <summary>
        /// Hour angle in radians at which the sun's centre reaches a zenith of 90.833 degrees.
        /// Math.Acos returns NaN when its argument falls outside -1..1, which happens when the sun
        /// stays above or below that line all day.
        /// </summary>
        private static double GetHourAngleSunrise(double lat, double solarDec) 
        {
            double latRad = DegToRad(lat);
            double sdRad = DegToRad(solarDec);
            return Math.Acos(Math.Cos(DegToRad(90.833)) / (Math.Cos(latRad) * Math.Cos(sdRad)) - Math.Tan(latRad) * Math.Tan(sdRad));
        }

        private static double GetHourAngleSunset(double lat, double solarDec) 
        {
            double latRad = DegToRad(lat);
            double sdRad = DegToRad(solarDec);
            return -Math.Acos(Math.Cos(DegToRad(90.833)) / (Math.Cos(latRad) * Math.Cos(sdRad)) - Math.Tan(latRad) * Math.Tan(sdRad));
        }
    }
}
