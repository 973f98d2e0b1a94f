/*
 * Computes daily solar event times for a Location and does the clock arithmetic on them.
 * TimesCalculation gets sunrise and sunset from TimesCalculationInternal. It finds the times when
 * the sun is a given number of degrees below the horizon by moving those events by an offset that
 * the same class supplies. It also splits the span from sunrise to sunset into twelve equal parts.
 * AstronomicalTime holds an hour and a minute, and its operators keep the minute within 0 to 59 by
 * carrying into the hour.
 */
using System;

namespace Sun
{
	public struct Location
	{
		public string Name;
		public int LatitudeDegrees;
		public int LatitudeMinutes;
		public LatitudeTypeEnum LatitudeType;
		public int LongitudeDegrees;
		public int LongitudeMinutes;
		public LongitudeTypeEnum LongitudeType;
		public int TimeZone;
		public int Elevation;

		public override string ToString()
		{
			return Name;
		}
	}

	public enum LatitudeTypeEnum
	{
		North = 0,
		South = 1
	}

	public enum LongitudeTypeEnum
	{
		East = 0,
		West = 1
	}

	internal enum Occurrence
	{
		Sunrise = 0,
		Sunset = 1
	}

	public class AstronomicalTime
	{
		public int Hour;
		public int Minute;
		
		public AstronomicalTime(int hour, int min)
		{
			Hour	=	hour;
			Minute  =	min;
		}
		
		/// <summary>
		/// Carries whole hours out of the minutes: 5:50 plus 25 first gives 6:75, then 6:15. The
		/// hour is not wrapped at 24, so late results can exceed 23.
		/// </summary>
		public static AstronomicalTime operator+(AstronomicalTime t, int min)
		{
			AstronomicalTime newTime = new AstronomicalTime(t.Hour, t.Minute + min);
			
			while (newTime.Minute >= 60)
			{
				newTime.Hour++;
				newTime.Minute -= 60;
			}
			return newTime;
		}
		
		/// <summary>
		/// Borrows from the hour: 6:10 minus 25 first gives 6:-15, then 5:45. Results before
		/// midnight get a negative hour.
		/// </summary>
		public static AstronomicalTime operator-(AstronomicalTime t, int min)
		{
			AstronomicalTime newTime = new AstronomicalTime(t.Hour, t.Minute - min);
			
			while (newTime.Minute < 0)
			{
				newTime.Hour--;
				newTime.Minute += 60;
			}
			
			return newTime;
		}
		
		public static AstronomicalTime operator+(AstronomicalTime t, AstronomicalTime tAdd)
		{
			// Evaluated left to right through the minute operator, so 5:30 plus 1:45 adds 60 and
			// then 45 minutes, giving 7:15.
			return t + (tAdd.Hour * 60) + tAdd.Minute;
		}
		
		public static AstronomicalTime operator-(AstronomicalTime t, AstronomicalTime tSub)
		{
			return t - (tSub.Hour * 60) - tSub.Minute;
		}
	}

	internal class TimesCalculation
	{
		public AstronomicalTime GetSunrise(DateTime currentDate, Location loc)
		{
			AstronomicalTime result;
			TimesCalculationInternal tc = new TimesCalculationInternal();
			result = tc.GetSunsetOrSunrise(currentDate, Occurrence.Sunrise, loc);
			return result;
		}

		public AstronomicalTime GetSunset(DateTime currentDate, Location loc)
		{
			AstronomicalTime result;
			TimesCalculationInternal tc = new TimesCalculationInternal();
			result = tc.GetSunsetOrSunrise(currentDate, Occurrence.Sunset, loc);
			return result;
		}

		public AstronomicalTime GetSunriseDegreesBelowHorizon(DateTime currentDate, double DegreesBelowHorizon, Location loc)
		{
			AstronomicalTime sunriseTime = GetSunrise(currentDate, loc);
			TimesCalculationInternal tc = new TimesCalculationInternal();
			AstronomicalTime diffTime = tc.GetDegreesBelowHorizon(currentDate, DegreesBelowHorizon, loc);
			// The below-horizon time in the morning comes before sunrise, so the offset is
			// subtracted; the sunset version adds it instead.
			AstronomicalTime resultTime = sunriseTime - diffTime;
			return resultTime;
		}

		public AstronomicalTime GetSunsetDegreesBelowHorizon(DateTime currentDate, double DegreesBelowHorizon, Location loc)
		{
			AstronomicalTime sunsetTime = GetSunset(currentDate, loc);
			TimesCalculationInternal tc = new TimesCalculationInternal();
			AstronomicalTime diffTime = tc.GetDegreesBelowHorizon(currentDate, DegreesBelowHorizon, loc);
			AstronomicalTime newTime = sunsetTime + diffTime;
			return newTime;
		}

		public AstronomicalTime GetProportionalHours(AstronomicalTime sunrise, AstronomicalTime sunset, double ProportionalHours)
		{
			int iSunrise = sunrise.Hour * 60 + sunrise.Minute;
			int iSunset = sunset.Hour * 60 + sunset.Minute;
			// The day length in minutes is split into twelve parts and the cast truncates: sunrise
			// 6:00 (360), sunset 18:00 (1080) and 3 hours give 360 + 720*3/12 = 540, which is
			// 9:00.
			int iProp = (iSunrise + (int) ((iSunset - iSunrise) * ProportionalHours / 12));
			int Hour = iProp / 60;
			int Minute = iProp % 60;
			return new AstronomicalTime(Hour, Minute);
		}

		public AstronomicalTime GetShaaZmanit(AstronomicalTime sunrise, AstronomicalTime sunset)
		{
			int iSunrise = sunrise.Hour * 60 + sunrise.Minute;
			int iSunset = sunset.Hour * 60 + sunset.Minute;
			// Integer division truncates to whole minutes, so 725 minutes of daylight gives 60,
			// returned as 1:00.
			int iProp =  ((iSunset - iSunrise) / 12);
			int Hour = iProp / 60;
			int Minute = iProp % 60;
			return new AstronomicalTime(Hour, Minute);
		}
	}
}
