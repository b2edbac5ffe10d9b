using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Local notifications set by the game, such as "AP is full" after a given number of seconds.
/// The device's notification service is not part of this build: each alarm is kept here with
/// the time it is due, and enable turns them all on or off (off clears what is pending, as the
/// player switching local push off expects).
/// </summary>
public static class Alarm {

	private class Entry
	{
		public string title;
		public string label;
		public DateTime due;
	}

	private static bool _enable = true;

	private static Dictionary<string, Entry> pending = new Dictionary<string, Entry>();

	public static bool enable
	{
		get
		{
			return _enable;
		}
		set
		{
			_enable = value;
			if (!value)
			{
				pending.Clear();
			}
		}
	}

	/// <summary>
	/// Sets the alarm called name to show title and label in seconds seconds, replacing an alarm
	/// of the same name. Zero or fewer seconds (AP already full) only cancels it; nothing is set
	/// while alarms are disabled.
	/// </summary>
	public static void StartAlarm(string name, string title, string label, int seconds)
	{
		if (string.IsNullOrEmpty(name))
		{
			return;
		}
		pending.Remove(name);
		if (!_enable || seconds <= 0)
		{
			return;
		}
		Entry e = new Entry();
		e.title = title;
		e.label = label;
		e.due = DateTime.Now.AddSeconds(seconds);
		pending[name] = e;
		Debug.Log("Alarm " + name + " set for " + e.due.ToString("u"));
	}
}
