using System;
using System.Globalization;

namespace DrateMex.Contract
{
	/// <summary>
	/// A change of one stock field (table StockLogs); the client uploads these in a sync as "stock-logs" and
	/// deletes the ones sent. Value is the new value written invariantly, an enum as its number.
	/// </summary>
	public class StockLog
	{
		public StockLog()
		{
		}

		public StockLog(Guid stockId, string property, object value)
			: this(stockId, property, value, false)
		{
		}

		/// <param name="increment">true: Value is added to the stored value (quantities moved by a reserve or a
		/// release); false: Value replaces it</param>
		public StockLog(Guid stockId, string property, object value, bool increment)
		{
			StockId = stockId;
			Property = property;
			Value = Format(value);
			Increment = increment;
		}

		public virtual Guid Id { get; set; }
		public virtual Guid StockId { get; set; }
		public virtual string Property { get; set; }
		public virtual string Value { get; set; }
		public virtual bool Increment { get; set; }

		private static string Format(object value)
		{
			switch (value) {
				case null:
					return null;
				case Enum e:
					return Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
				case DateTime d:
					return d.ToString("o", CultureInfo.InvariantCulture);
				case IFormattable f:
					return f.ToString(null, CultureInfo.InvariantCulture);
				default:
					return value.ToString();
			}
		}
	}
}
