namespace Common.Tools
{
	public static class NullableConvert
	{
		// Null when the text is not an integer.
		public static int? ToInt32(string value)
		{
			return int.TryParse(value, out var result) ? result : (int?)null;
		}
	}
}
