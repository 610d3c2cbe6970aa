using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Media;

namespace DrateMex.Net.Client.Helpers
{
	public static class PrintHelper
	{
		// Widths of bar, space, bar... of the Code 128 symbols 0..105 and the stop symbol.
		private static readonly string[] Code128 = ("212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 "
			+ "221312 231212 112232 122132 122231 113222 123122 123221 223211 221132 221231 213212 223112 312131 311222 "
			+ "321122 321221 312212 322112 322211 212123 212321 232121 111323 131123 131321 112313 132113 132311 211313 "
			+ "231113 231311 112133 112331 132131 113123 113321 133121 313121 211331 231131 213113 213311 213131 311123 "
			+ "311321 331121 312113 312311 332111 314111 221411 431111 111224 111422 121124 121421 141122 141221 112214 "
			+ "112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 111242 121142 121241 114212 124112 "
			+ "124211 411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 114311 411113 411311 113141 "
			+ "114131 311141 411131 211412 211214 211232 2331112").Split(' ');

		// EAN-13 left-half digit codes with odd parity (L); R is their complement, G the reversed R.
		private static readonly string[] EanL = { "0001101", "0011001", "0010011", "0111101", "0100011",
			"0110001", "0101111", "0111011", "0110111", "0001011" };
		// Which left-half digits use G, by the first digit.
		private static readonly string[] EanParity = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG",
			"LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

		public static IEnumerable<PrintQueue> GetPrinters()
		{
			return new LocalPrintServer().GetPrintQueues(new[] {
				EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections
			});
		}

		// The bars of the code drawn into width x height: EAN-13 for 13 digits, else Code 128 (set B).
		// Null when there is nothing to draw or the code has characters Code 128 set B lacks.
		public static ImageSource MakeBarcode(string code, int width, int height)
		{
			var modules = code?.Length == 13 && code.All(char.IsDigit) ? Ean13(code) : Code128B(code);
			if (string.IsNullOrEmpty(modules))
				return null;
			// A quiet zone of 10 modules on either side.
			var module = (double)width / (modules.Length + 20);
			var geometry = new GeometryGroup();
			for (var i = 0; i < modules.Length; i++) {
				if (modules[i] == '1')
					geometry.Children.Add(new RectangleGeometry(new Rect((i + 10) * module, 0, module, height)));
			}
			var drawing = new DrawingGroup();
			drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, width, height))));
			drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, geometry));
			var image = new DrawingImage(drawing);
			image.Freeze();
			return image;
		}

		// 95 modules: guard, six left digits in L/G by the first digit's parity, centre guard, six R digits, guard.
		private static string Ean13(string code)
		{
			var digits = code.Select(x => x - '0').ToArray();
			var result = "101";
			for (var i = 1; i < 7; i++) {
				var l = EanL[digits[i]];
				result += EanParity[digits[0]][i - 1] == 'L' ? l : new string(Invert(l).Reverse().ToArray());
			}
			result += "01010";
			for (var i = 7; i < 13; i++)
				result += Invert(EanL[digits[i]]);
			return result + "101";
		}

		private static string Invert(string bits)
		{
			return new string(bits.Select(x => x == '1' ? '0' : '1').ToArray());
		}

		// Start B, the characters, the check symbol (start + sum of position x value, mod 103), stop.
		private static string Code128B(string code)
		{
			if (string.IsNullOrEmpty(code) || code.Any(x => x < 32 || x > 127))
				return null;
			var values = new List<int> { 104 };
			values.AddRange(code.Select(x => x - 32));
			var check = 104;
			for (var i = 1; i < values.Count; i++)
				check += i * values[i];
			values.Add(check % 103);
			values.Add(106);
			var result = "";
			foreach (var value in values) {
				var widths = Code128[value];
				for (var i = 0; i < widths.Length; i++)
					result += new string(i % 2 == 0 ? '1' : '0', widths[i] - '0');
			}
			return result;
		}
	}
}
