/*
 * Checks two helpers. NotifyValue pushes its current value to a new subscriber, ignores a set to
 * an equal value and also takes values as an observer. RusCurrency.Str writes a rouble amount in
 * words.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Common.Tools;
using DrateMex.Net.Client.Helpers;
using Xunit;

namespace DrateMex.Net.Tests
{
	public class FoundationTests
	{
		[Fact]
		public void NotifyValue_pushes_current_value_then_each_change_once()
		{
			var value = new NotifyValue<int>(1);
			var seen = new List<int>();
			var names = new List<string>();
			value.PropertyChanged += (s, e) => names.Add(e.PropertyName);
			value.Subscribe(seen.Add);

			value.Value = 2;
			// The value already equals 2, so nothing is pushed and PropertyChanged is not raised;
			// names ends with two entries, not three.
			value.Value = 2;
			Observable.Return(3).Subscribe(value);

			Assert.Equal(new[] {1, 2, 3}, seen);
			Assert.Equal(new[] {"Value", "Value"}, names);
			Assert.Equal(3, (int)value);
		}

		[Theory]
		[InlineData(1001, "Одна тысяча один рубль 00 копеек")]
		[InlineData(21000.99, "Двадцать одна тысяча рублей 99 копеек")]
		[InlineData(-15.3, "Минус пятнадцать рублей 30 копеек")]
		[InlineData(0.02, "Ноль рублей 02 копейки")]
		public void Amount_in_words_for_print_forms(double amount, string words)
		{
			Assert.Equal(words, RusCurrency.Str(amount));
		}
	}
}
