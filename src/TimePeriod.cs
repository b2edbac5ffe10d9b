using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// An opening period from the data (quest groups, shop zones, marquee, activities): from the day
/// dateBegin to the day dateEnd at hourEnd, on the listed weekdays (0 = Sunday) and each day from
/// hourBegin to hourEnd. Empty dates leave that side open; an empty period is always open.
/// </summary>
public class TimePeriod
{
	public string dateBegin = string.Empty;
	public string dateEnd = string.Empty;
	public int hourBegin = 0;
	public int hourEnd = 24;
	public List<int> weekdays = new List<int>() { 0, 1, 2, 3, 4, 5, 6 };

	/// <summary>
	/// Dates that are given must read as dates, and the daily hours must lie in 0 to 24 with the
	/// beginning before the end.
	/// </summary>
	public bool IsValid()
	{
		DateTime d;
		if (!string.IsNullOrEmpty(dateBegin) && !TryParseDate(dateBegin, out d))
		{
			return false;
		}
		if (!string.IsNullOrEmpty(dateEnd) && !TryParseDate(dateEnd, out d))
		{
			return false;
		}
		return hourBegin >= 0 && hourEnd <= 24 && hourBegin < hourEnd;
	}

	/// <summary>
	/// dateEnd at hourEnd; with no end date, DateTime.MaxValue.
	/// </summary>
	public DateTime GetEndTime()
	{
		DateTime end;
		if (string.IsNullOrEmpty(dateEnd) || !TryParseDate(dateEnd, out end))
		{
			return DateTime.MaxValue;
		}
		return end.Date.AddHours(hourEnd);
	}

	public bool IsInTime(DateTime now)
	{
		if (!IsValid())
		{
			return false;
		}
		DateTime begin;
		if (!string.IsNullOrEmpty(dateBegin) && TryParseDate(dateBegin, out begin) && now < begin.Date)
		{
			return false;
		}
		if (now >= GetEndTime())
		{
			return false;
		}
		if (weekdays != null && !weekdays.Contains((int)now.DayOfWeek))
		{
			return false;
		}
		return now.Hour >= hourBegin && now.Hour < hourEnd;
	}

	private static bool TryParseDate(string s, out DateTime date)
	{
		return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
	}
}
