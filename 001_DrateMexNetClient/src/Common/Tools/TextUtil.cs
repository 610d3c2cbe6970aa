using System;

namespace Common.Tools
{
	public static class TextUtil
	{
		// A sum in words for the middle of a sentence: "сто двадцать один рубль 05 копеек".
		public static string NumToString(double value)
		{
			var text = RusCurrency.Str(value);
			return Char.ToLower(text[0]) + text.Substring(1);
		}
	}
}
