/*
 * Spells a money amount in Russian words: Str rounds to kopecks, splits the roubles into
 * three-digit triads (lowest first) and writes them from the highest down, each followed by its
 * group word. Triad spells 0–999 and Form picks the noun by Russian count agreement. For 1234.5
 * the triads are [234, 1], giving "Одна тысяча двести тридцать четыре рубля 50 копеек".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Tools
{
	// A sum of money in Russian words, as printed forms write it: "Сто двадцать один рубль 05 копеек".
	public static class RusCurrency
	{
		private static readonly string[] hundreds = { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" };
		private static readonly string[] tens = { "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" };
		private static readonly string[] teens = { "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" };
		private static readonly string[] units = { "", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять" };
		private static readonly string[] unitsFeminine = { "", "одна", "две", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять" };
		// Forms for 1, for 2-4 and for 5 or more of roubles, thousands, millions, billions, trillions.
		private static readonly string[][] groups = {
			new[] { "рубль", "рубля", "рублей" },
			new[] { "тысяча", "тысячи", "тысяч" },
			new[] { "миллион", "миллиона", "миллионов" },
			new[] { "миллиард", "миллиарда", "миллиардов" },
			new[] { "триллион", "триллиона", "триллионов" },
		};
		private static readonly string[] kopecks = { "копейка", "копейки", "копеек" };

		public static string Str(double amount)
		{
			var value = Math.Round((decimal)Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
			var roubles = (long)Math.Truncate(value);
			// The value has exactly two decimals after rounding, so the fraction times 100 is a
			// whole number of kopecks.
			var kopeck = (int)((value - roubles) * 100);
			var triads = new List<int>();
			// Zero roubles leave the list empty, and "ноль" stands in for the triads.
			for (var rest = roubles; rest > 0; rest /= 1000)
				triads.Add((int)(rest % 1000));

			var words = new List<string>();
			if (amount < 0 && value > 0)
				words.Add("минус");
			if (roubles == 0)
				words.Add("ноль");
			// The lowest triad is skipped here and added after the loop. Only the thousands (i ==
			// 1) take feminine units: "одна тысяча", "две тысячи".
			for (var i = triads.Count - 1; i >= 0; i--) {
				if (triads[i] == 0 || i == 0)
					continue;
				words.Add(Triad(triads[i], i == 1));
				words.Add(Form(triads[i], groups[i]));
			}
			if (triads.Count > 0)
				words.Add(Triad(triads[0], false));
			// Agreement follows the last three digits, so 1000 gives "рублей".
			words.Add(Form((int)(roubles % 1000), groups[0]));
			words.Add($"{kopeck:00} {Form(kopeck, kopecks)}");

			var text = String.Join(" ", words.Where(x => x.Length > 0));
			return Char.ToUpper(text[0]) + text.Substring(1);
		}

		private static string Triad(int number, bool feminine)
		{
			var rest = number % 100;
			var words = new[] {
				hundreds[number / 100],
				rest >= 10 && rest < 20 ? teens[rest - 10] : tens[rest / 10],
				rest >= 10 && rest < 20 ? "" : (feminine ? unitsFeminine : units)[rest % 10],
			};
			return String.Join(" ", words.Where(x => x.Length > 0));
		}

		private static string Form(int number, string[] forms)
		{
			var rest = number % 100;
			// 11 to 19 always take the "many" form: 111 gives "рублей" but 121 gives "рубль".
			if (rest >= 11 && rest <= 19)
				return forms[2];
			switch (rest % 10) {
				case 1: return forms[0];
				case 2: case 3: case 4: return forms[1];
				default: return forms[2];
			}
		}
	}
}
