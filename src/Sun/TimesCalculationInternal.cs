/*
 * The sunrise equation behind TimesCalculation. The solar declination and the equation of time are
 * worked out for the day's local noon from the Julian century (the NOAA solar formulas); the hour
 * angle of the sun at a given zenith then places the event around solar noon, at four minutes a
 * degree. Sunrise and sunset use the sun's centre at 90°50' (refraction and the solar radius),
 * lowered by the dip of the horizon seen from the elevation.
 */
using System;

namespace Sun
{
	internal class TimesCalculationInternal
	{
		private const double SunriseZenith = 90.0 + 50.0 / 60.0;
		private const double Rad = Math.PI / 180.0;

		public AstronomicalTime GetSunsetOrSunrise(DateTime currentDate, Occurrence occurrence, Location loc)
		{
			double declination, equationOfTime;
			SunPosition(currentDate, loc, out declination, out equationOfTime);
			double hourAngle = HourAngle(SunriseZenith + Dip(loc), Latitude(loc), declination);
			if (occurrence == Occurrence.Sunrise) hourAngle = -hourAngle;
			// Minutes after midnight UTC, moved into the location's time zone.
			double minutes = 720.0 - 4.0 * (Longitude(loc) - hourAngle) - equationOfTime + loc.TimeZone * 60;
			int total = (int) Math.Round(minutes);
			return new AstronomicalTime(total / 60, total % 60);
		}

		public AstronomicalTime GetDegreesBelowHorizon(DateTime currentDate, double DegreesBelowHorizon, Location loc)
		{
			double declination, equationOfTime;
			SunPosition(currentDate, loc, out declination, out equationOfTime);
			double latitude = Latitude(loc);
			double diff = HourAngle(90.0 + DegreesBelowHorizon, latitude, declination)
				- HourAngle(SunriseZenith + Dip(loc), latitude, declination);
			int total = (int) Math.Round(4.0 * diff);
			return new AstronomicalTime(total / 60, total % 60);
		}

		private static double Latitude(Location loc)
		{
			double deg = loc.LatitudeDegrees + loc.LatitudeMinutes / 60.0;
			return (loc.LatitudeType == LatitudeTypeEnum.South) ? -deg : deg;
		}

		private static double Longitude(Location loc)
		{
			double deg = loc.LongitudeDegrees + loc.LongitudeMinutes / 60.0;
			return (loc.LongitudeType == LongitudeTypeEnum.West) ? -deg : deg;
		}

		private static double Dip(Location loc)
		{
			return 0.0347 * Math.Sqrt(loc.Elevation);
		}

		/// <summary>
		/// The sun's declination (degrees) and the equation of time (minutes) at local noon.
		/// </summary>
		private static void SunPosition(DateTime date, Location loc, out double declination, out double equationOfTime)
		{
			double julianDay = date.Date.ToOADate() + 2415018.5 + (12.0 - loc.TimeZone) / 24.0;
			double t = (julianDay - 2451545.0) / 36525.0;
			double meanLong = (280.46646 + t * (36000.76983 + t * 0.0003032)) % 360.0;
			double anomaly = 357.52911 + t * (35999.05029 - 0.0001537 * t);
			double eccentricity = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
			double center = Math.Sin(anomaly * Rad) * (1.914602 - t * (0.004817 + 0.000014 * t))
				+ Math.Sin(2 * anomaly * Rad) * (0.019993 - 0.000101 * t) + Math.Sin(3 * anomaly * Rad) * 0.000289;
			double omega = 125.04 - 1934.136 * t;
			double apparentLong = meanLong + center - 0.00569 - 0.00478 * Math.Sin(omega * Rad);
			double obliquity = 23.0 + (26.0 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60.0) / 60.0
				+ 0.00256 * Math.Cos(omega * Rad);
			declination = Math.Asin(Math.Sin(obliquity * Rad) * Math.Sin(apparentLong * Rad)) / Rad;

			double y = Math.Pow(Math.Tan(obliquity * Rad / 2), 2);
			double l = meanLong * Rad, m = anomaly * Rad;
			equationOfTime = 4.0 / Rad * (y * Math.Sin(2 * l) - 2 * eccentricity * Math.Sin(m)
				+ 4 * eccentricity * y * Math.Sin(m) * Math.Cos(2 * l) - 0.5 * y * y * Math.Sin(4 * l)
				- 1.25 * eccentricity * eccentricity * Math.Sin(2 * m));
		}

		/// <summary>
		/// The hour angle in degrees at which the sun's centre stands at the given zenith.
		/// </summary>
		private static double HourAngle(double zenith, double latitude, double declination)
		{
			double cosH = Math.Cos(zenith * Rad) / (Math.Cos(latitude * Rad) * Math.Cos(declination * Rad))
				- Math.Tan(latitude * Rad) * Math.Tan(declination * Rad);
			return Math.Acos(cosH) / Rad;
		}
	}
}
