using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Helpers shared by the platform scripts.
/// </summary>
public class GlobalFunctions
{
	/// <summary>
	/// Gives the French text when the UI culture is French, else the English one.
	/// </summary>
	public static string Localize(string french, string english)
	{
		if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr")
			return french;
		return english;
	}

	/// <summary>
	/// Mean of the values; the advanced reader averages its 10-reading windows into baselines.
	/// </summary>
	public static float FloatListAverage(List<float> list)
	{
		float sum = 0;
		foreach (float f in list)
			sum += f;
		return sum / list.Count;
	}
}
