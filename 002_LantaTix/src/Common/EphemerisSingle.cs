/*
 * Computes UTC sunrise and sunset as minutes after midnight for a date and position, using float
 * approximations of the sun's position. Each public method works in Julian centuries from J2000,
 * estimates the event once from the date's Julian day, then repeats the calculation at that
 * estimated moment to refine it. The helpers form a chain: mean longitude, anomaly and
 * eccentricity feed the equation of time, while obliquity and apparent longitude feed the
 * declination, which together with the latitude gives the hour angle. GetJD supplies the Julian
 * day input.
 */
using System;
namespace LantaTix.Common {
    public static class EphemerisSingle {
        /// <summary>
        /// Computes the Sunrise in UTC, (high precision)
        /// </summary>
        /// <param name="jd">Julian days</param>
        /// <param name="latitude">latitude</param>
        /// <param name="longitude">longitude</param>
        /// <returns>minutes from midnight</returns>
        public static float GetSunriseUTC(float jd, float latitude, float longitude) {
            float timeJulian, eqTime, solarDec, hourAngleSunrise, delta, sum;

            // Julian day
            timeJulian = GetTimeJulianCent(jd);

            // First calculation:
            eqTime = GetEquationOfTime(timeJulian);
            solarDec = GetSunDeclination(timeJulian);
            // The hour angle is in radians; when the sun never reaches the horizon that day, the
            // Acos argument leaves [-1, 1] and the result, and so the returned minutes, is NaN.
            hourAngleSunrise = GetHourAngleSunrise(latitude, solarDec);

            delta = longitude - RadToDeg(hourAngleSunrise);
            sum = 4 * delta;

            // Minutes are 720 (noon) plus 4 minutes per degree of (longitude minus hour angle)
            // minus the equation of time; with longitude 0, hour angle 90 degrees and equation of
            // time 0, this gives 720 - 360 = 360, that is 06:00.
            sum = 720f + sum - eqTime;

            // Second calculation:
            timeJulian = GetTimeJulianCent(GetJDFromJulianCent(timeJulian) + sum / 1440f);
            eqTime = GetEquationOfTime(timeJulian);
            solarDec = GetSunDeclination(timeJulian);
            hourAngleSunrise = GetHourAngleSunrise(latitude, solarDec);

            delta = longitude - RadToDeg(hourAngleSunrise);
            sum = 4f * delta;

            sum = 720f + sum - eqTime;

            return sum;
        }

        /// <summary>
        /// Computes the Sunset in UTC, (high precision)
        /// </summary>
        /// <param name="jd">Julian days</param>
        /// <param name="latitude">latitude</param>
        /// <param name="longitude">longitude</param>
        /// <returns>minutes from midnight</returns>
        public static float GetSunsetUTC(float jd, float latitude, float longitude) {
            float timeJulian, eqTime, solarDec, hourAngleSunset, delta, sum;

            // Julian day
            timeJulian = GetTimeJulianCent(jd);

            // First calculation:
            eqTime = GetEquationOfTime(timeJulian);
            solarDec = GetSunDeclination(timeJulian);
            // Same flow as sunrise, but the hour angle is negative, so subtracting it adds:
            // longitude 0, hour angle -90 degrees and equation of time 0 give 720 + 360 = 1080,
            // that is 18:00.
            hourAngleSunset = GetHourAngleSunset(latitude, solarDec);

            delta = longitude - RadToDeg(hourAngleSunset);
            sum = 4f * delta;

            sum = 720f + sum - eqTime;

            // Second calculation:
            timeJulian = GetTimeJulianCent(GetJDFromJulianCent(timeJulian) + sum / 1440f);
            eqTime = GetEquationOfTime(timeJulian);
            solarDec = GetSunDeclination(timeJulian);
            hourAngleSunset = GetHourAngleSunset(latitude, solarDec);

            delta = longitude - RadToDeg(hourAngleSunset);
            sum = 4f * delta;

            sum = 720f + sum - eqTime;

            return sum;
        }

        static float DegToRad(float deg) {
            return (float)Math.PI * deg / 180f;
        }

        static float RadToDeg(float rad) {
            return 180f * rad / (float)Math.PI;
        }

        static float GetMeanObliquityOfEcliptic(float t) {
            float seconds = 21.448f - t * (46.8150f + t * (0.00059f - t * (0.001813f)));
            // Converts degrees plus arc-minutes plus arc-seconds to decimal degrees: 23 degrees,
            // 26 minutes and the polynomial's seconds.
            return (float)(23f + (26f + (seconds / 60f)) / 60f);
        }

        static float GetGeomMeanLongSun(float t) {
            // Wrapped into 0 to 360 by the loops below; the anomaly and apparent longitude are
            // left unwrapped because they only feed sine and cosine.
            float longitude = 280.46646f + t * (36000.76983f + 0.0003032f * t);
            while(longitude > 360f) {
                longitude -= 360f;
            }
            while(longitude < 0f) {
                longitude += 360f;
            }
            return longitude;
        }

        static float GetGeomMeanAnomalySun(float t) {
            return (float)(357.52911f + t * (35999.05029f - 0.0001537f * t));
        }

        static float GetObliquityCorrection(float t) {
            float eps, omega;
            eps = GetMeanObliquityOfEcliptic(t);
            omega = (float)(125.04f - 1934.136f * t);
            return eps + 0.00256f * (float)Math.Cos(DegToRad(omega));
        }

        static float GetEccentricityEarthOrbit(float t) {
            return (float)(0.016708634f - t * (0.000042037f + 0.0000001267f * t));
        }

        static float GetEquationOfTime(float t) {
            float epsilon, l0, e, m, y;

            epsilon = GetObliquityCorrection(t);
            l0 = GetGeomMeanLongSun(t);
            e = GetEccentricityEarthOrbit(t);
            m = GetGeomMeanAnomalySun(t);

            y = (float)Math.Tan(DegToRad(epsilon) / 2.0);
            y *= y;

            float sin2l0, sinm, cos2l0, sin4l0, sin2m;
            sin2l0 = (float)Math.Sin(2.0 * DegToRad(l0));
            sinm = (float)Math.Sin(DegToRad(m));
            cos2l0 = (float)Math.Cos(2.0 * DegToRad(l0));
            sin4l0 = (float)Math.Sin(4.0 * DegToRad(l0));
            sin2m = (float)Math.Sin(2.0 * DegToRad(m));

            float Etime = y * sin2l0 - 2f * e * sinm + 4f * e * y * sinm * cos2l0
                - 0.5f * y * y * sin4l0 - 1.25f * e * e * sin2m;
            // The series yields radians; converting to degrees and multiplying by 4 minutes per
            // degree gives the equation of time in minutes.
            return (float)(RadToDeg(Etime) * 4.0f);
        }

        static float GetTimeJulianCent(float jd) {
            // Julian centuries since Julian day 2451545 (J2000), at 36525 days per century;
            // GetJDFromJulianCent is its inverse.
            return (jd - 2451545.0f) / 36525.0f;
        }

        static float GetJDFromJulianCent(float t) {
            return t * 36525.0f + 2451545.0f;
        }

        public static float GetJD(int year, int month, int day) {
            // Treats January and February as months 13 and 14 of the previous year, so the leap
            // day falls at the end of the counted year; all division below is integer.
            if(month < 3) {
                month += 12;
                year--;
            }
            // Example: 2000-01-01 becomes month 13 of 1999, giving 1 + 306 + 729635 + 499 - 19 + 4
            // + 1721119 = 2451545, so GetTimeJulianCent returns 0.
            return day + (153 * month - 457) / 5 + 365 * year + year / 4 - year / 100 + year / 400 + 1721119.0f;
        }

        static float GetSunTrueLong(float t) {
            float sunLongitude = GetGeomMeanLongSun(t);
            float x = GetSunEqOfCenter(t);
            return sunLongitude + x;
        }

        static float GetSunApparentLong(float t) {
            float sunTrueLong = GetSunTrueLong(t);
            float omega = (float)(125.04f - 1934.136f * t);
            return sunTrueLong - 0.00569f - 0.00478f * (float)Math.Sin(DegToRad(omega));
        }

        static float GetSunDeclination(float t) {
            float epsilon = GetObliquityCorrection(t);
            float lambda = GetSunApparentLong(t);
            return RadToDeg((float)Math.Asin((float)Math.Sin(DegToRad(epsilon)) * (float)Math.Sin(DegToRad(lambda))));
        }

        static float GetSunEqOfCenter(float t) {
            float mrad, sinm, sin2m, sin3m;
            mrad = DegToRad(GetGeomMeanAnomalySun(t));
            sinm = (float)Math.Sin(mrad);
            sin2m = (float)Math.Sin(mrad + mrad);
            sin3m = (float)Math.Sin(mrad + mrad + mrad);
            return sinm * (1.914602f - t * (0.004817f + 0.000014f * t)) + sin2m * (0.019993f - 0.000101f * t) + sin3m * 0.000289f;
        }

        static float GetHourAngleSunrise(float lat, float solarDec) {
            float latRad = DegToRad(lat);
            float sdRad = DegToRad(solarDec);
            return (float)(Math.Acos(Math.Cos(DegToRad(90.833f)) / (Math.Cos(latRad) * Math.Cos(sdRad)) - Math.Tan(latRad) * Math.Tan(sdRad)));
        }

        static float GetHourAngleSunset(float lat, float solarDec) {
            float latRad = DegToRad(lat);
            float sdRad = DegToRad(solarDec);
            return -(float)(Math.Acos(Math.Cos(DegToRad(90.833f)) / (Math.Cos(latRad) * Math.Cos(sdRad)) - Math.Tan(latRad) * Math.Tan(sdRad)));
        }
    }
}
