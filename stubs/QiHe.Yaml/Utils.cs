// Stand-in for QiHe.CodeLib's Utils: the number parsing the game calls (data files use '.' decimals).
using System.Globalization;

namespace QiHe.CodeLib
{
	public static class Utils
	{
		public static float ParseFloat(string text)
		{
			return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}
}
