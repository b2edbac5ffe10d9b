// Stand-in for FXMaker's effect scripts (NcEffect): text-to-number conversion.
using System.Globalization;

public static class NgConvert
{
	/// <summary>The number in the text, or defaultValue when it does not parse.</summary>
	public static int ToInt(string value, int defaultValue)
	{
		int result;
		return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
	}
}
