/*
 * Checks TimesCalculation against reference sunrise and sunset times for one place at 47°30'
 * north, 19°30' east, allowing two minutes either way. It also checks the times six degrees below
 * the horizon and the truncation, carry and borrow of AstronomicalTime arithmetic.
 */
using System;
using Sun;
using Xunit;

namespace AMTool.Tests
{
	public class SunTests
	{
		private static Location Place(int timeZone, int elevation)
		{
			// The degrees and minutes join into 47.5 and 19.5 in the sunrise equation, north and
			// east staying positive.
			Location loc = new Location();
			loc.LatitudeDegrees = 47;
			loc.LatitudeMinutes = 30;
			loc.LatitudeType = LatitudeTypeEnum.North;
			loc.LongitudeDegrees = 19;
			loc.LongitudeMinutes = 30;
			loc.LongitudeType = LongitudeTypeEnum.East;
			loc.TimeZone = timeZone;
			loc.Elevation = elevation;
			return loc;
		}

		private static void Near(int hour, int minute, AstronomicalTime t)
		{
			// Both times turn into minutes since midnight, so the two-minute margin holds on
			// either side.
			int diff = Math.Abs(t.Hour * 60 + t.Minute - (hour * 60 + minute));
			Assert.True(diff <= 2, string.Format("expected {0}:{1:00}, got {2}:{3:00}", hour, minute, t.Hour, t.Minute));
		}

		/// <summary>
		/// The last row adds elevation 300: a horizon dip of 0.0347 × √300 ≈ 0.60° brings sunrise
		/// five minutes earlier and sunset four minutes later than in the row before it.
		/// </summary>
		[Theory]
		[InlineData(2026, 3, 20, 1, 0, 5, 45, 17, 54)]
		[InlineData(2026, 6, 21, 2, 0, 4, 45, 20, 43)]
		[InlineData(2026, 12, 21, 1, 0, 7, 27, 15, 53)]
		[InlineData(2026, 6, 21, 2, 300, 4, 40, 20, 47)]
		public void SunriseAndSunsetMatchTheReference(int y, int m, int d, int tz, int elevation, int rh, int rm, int sh, int sm)
		{
			TimesCalculation tc = new TimesCalculation();
			// The sunrise equation reads only the date part, so the noon time does not move the
			// result.
			DateTime date = new DateTime(y, m, d, 12, 0, 0);
			Near(rh, rm, tc.GetSunrise(date, Place(tz, elevation)));
			Near(sh, sm, tc.GetSunset(date, Place(tz, elevation)));
		}

		[Fact]
		public void BelowHorizonComesBeforeSunriseAndAfterSunset()
		{
			TimesCalculation tc = new TimesCalculation();
			DateTime date = new DateTime(2026, 3, 20);
			// Six degrees below the horizon falls 30 minutes before that day's 5:45 sunrise and 31
			// minutes after its 17:54 sunset.
			Near(5, 15, tc.GetSunriseDegreesBelowHorizon(date, 6, Place(1, 0)));
			Near(18, 25, tc.GetSunsetDegreesBelowHorizon(date, 6, Place(1, 0)));
		}

		[Fact]
		public void ProportionalHoursAndShaaZmanitTruncate()
		{
			TimesCalculation tc = new TimesCalculation();
			// 720 minutes of daylight give 60-minute hours, so three of them after 6:00 end at
			// 9:00.
			AstronomicalTime p = tc.GetProportionalHours(new AstronomicalTime(6, 0), new AstronomicalTime(18, 0), 3);
			Assert.Equal(new[] { 9, 0 }, new[] { p.Hour, p.Minute });
			// 725 minutes of daylight over twelve is 60.4, truncated to 1:00.
			AstronomicalTime z = tc.GetShaaZmanit(new AstronomicalTime(6, 0), new AstronomicalTime(18, 5));
			Assert.Equal(new[] { 1, 0 }, new[] { z.Hour, z.Minute });
			// 7 minutes of an hour in 12 is 0.58 minutes, truncated to nothing.
			p = tc.GetProportionalHours(new AstronomicalTime(6, 0), new AstronomicalTime(6, 7), 1);
			Assert.Equal(new[] { 6, 0 }, new[] { p.Hour, p.Minute });
		}

		[Fact]
		public void AstronomicalTimeOperatorsCarryAndBorrow()
		{
			AstronomicalTime t = new AstronomicalTime(5, 50) + 25;
			Assert.Equal(new[] { 6, 15 }, new[] { t.Hour, t.Minute });
			t = new AstronomicalTime(6, 10) - 25;
			Assert.Equal(new[] { 5, 45 }, new[] { t.Hour, t.Minute });
			// 30 and 45 minutes make 75, which carries one hour into 7:15.
			t = new AstronomicalTime(5, 30) + new AstronomicalTime(1, 45);
			Assert.Equal(new[] { 7, 15 }, new[] { t.Hour, t.Minute });
			t = new AstronomicalTime(7, 15) - new AstronomicalTime(1, 45);
			Assert.Equal(new[] { 5, 30 }, new[] { t.Hour, t.Minute });
			// Neither direction wraps at midnight.
			t = new AstronomicalTime(23, 30) + 45;
			Assert.Equal(new[] { 24, 15 }, new[] { t.Hour, t.Minute });
			t = new AstronomicalTime(0, 10) - 25;
			// 10 minutes less 25 is -15, which is kept as -1 hour and 45 minutes.
			Assert.Equal(new[] { -1, 45 }, new[] { t.Hour, t.Minute });
		}
	}
}
