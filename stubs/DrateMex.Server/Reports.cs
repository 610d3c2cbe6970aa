// Stand-in for the company server: the operations journal (POST OperationReport/Search) and the product movement
// report (POST Report), both ReportRequest: a "where ..." clause with @-parameters, run here by a small evaluator
// of the conditions the client sends (=, <>, <, >, <=, >=, in, not in, like, is [not] null, and, or, not, ( )).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace DrateMex.Server
{
	public partial class Server
	{
		// Journal entries over alias ol (Login_Id, type_doc, document_number, ...), begin <= Date < end.
		private List<JObject> SearchOperations(JObject request)
		{
			var parameters = (JObject)request["Parameters"] ?? new JObject();
			var where = Where.Parse((string)request["Where"], parameters);
			return OperationLogs
				.Where(x => InPeriod((DateTime?)x["Date"], parameters) && where(name => Lookup(x, name)))
				.OrderByDescending(x => (DateTime?)x["Date"])
				.Select(x => {
					var item = (JObject)x.DeepClone();
					item["LoginName"] = Users.FirstOrDefault(u => u.Id == (uint?)x["LoginId"])?.Name;
					return item;
				})
				.ToList();
		}

		// One row per stock action of the period, conditions over alias s: the stock (AddressId, SupplierId,
		// SupplierFullName, ProducerId, ...), then the action.
		private List<JObject> MovementReport(JObject request)
		{
			var parameters = (JObject)request["Parameters"] ?? new JObject();
			var where = Where.Parse((string)request["Where"], parameters);
			var result = new List<JObject>();
			foreach (var action in StockActions) {
				if (!Stocks.TryGetValue((Guid)action["StockId"], out var stock) || !InPeriod((DateTime?)action["ActionDate"], parameters))
					continue;
				if (!where(name => Lookup(stock, name) ?? Lookup(action, name)))
					continue;
				// As the client's own reports count them: TypeChange 0 brings goods in, any other takes them out.
				var incoming = ((int?)action["TypeChange"] ?? 0) == 0;
				var quantity = (decimal?)action["Quantity"] ?? 0;
				result.Add(new JObject {
					["StockId"] = action["StockId"], ["AddressId"] = Convert.ToUInt32(Lookup(stock, "AddressId") ?? 0m),
					["Address"] = (string)stock["AddressName"] ?? (string)(stock["Address"] as JObject)?["Name"],
					["CatalogGuidId"] = stock["CatalogGuidId"], ["Catalog"] = stock["Product"],
					["ActionDate"] = action["ActionDate"], ["DateDoc"] = action["DateDoc"], ["NumberDoc"] = action["NumberDoc"],
					["DisplayDoc"] = action["DisplayDoc"],
					["InQuantity"] = incoming ? quantity : 0, ["OutQuantity"] = incoming ? 0 : quantity,
					["InMultiplicy"] = incoming ? action["Multiplicity"] : null, ["OutMultiplicy"] = incoming ? null : action["Multiplicity"],
					["EndQuantity"] = (decimal?)stock["Quantity"] ?? 0, ["SupplierCost"] = stock["SupplierCost"],
					["SupplierCostWithoutNds"] = (decimal?)stock["SupplierCostWithoutNds"] ?? 0,
					["RetailCost"] = action["RetailCost"] ?? stock["RetailCost"], ["StockRetailCost"] = (decimal?)stock["RetailCost"] ?? 0,
					["DiscountSum"] = (decimal?)action["DiscountSum"] ?? 0, ["WaybillNumber"] = stock["WaybillNumber"],
					["SerialNumber"] = stock["SerialNumber"], ["Period"] = stock["Period"],
				});
			}
			return result;
		}

		private static bool InPeriod(DateTime? date, JObject parameters)
		{
			var begin = (DateTime?)parameters["begin"];
			var end = (DateTime?)parameters["end"];
			return date == null || (begin == null || date >= begin) && (end == null || date < end);
		}

		// A field by its name without alias, case and underscores; "XId" also finds the Id of an object X.
		internal static object Lookup(JObject row, string name)
		{
			var key = Norm(name.Substring(name.LastIndexOf('.') + 1));
			var property = row.Properties().FirstOrDefault(x => Norm(x.Name) == key);
			if (property == null && key.EndsWith("id"))
				property = row.Properties().FirstOrDefault(x => Norm(x.Name) + "id" == key && x.Value is JObject)?.Value["Id"]?.Parent as JProperty;
			return property == null ? null : Where.Value(property.Value);
		}
	}

	// The tokens of a query text read one by one; a fault of the text is answered with the given status.
	internal class Tokens
	{
		protected readonly List<string> tokens;
		protected int position;
		private readonly int status;

		protected Tokens(string pattern, string text, int status)
		{
			tokens = Regex.Matches(text ?? "", pattern).Cast<Match>().Select(x => x.Value).ToList();
			this.status = status;
		}

		protected string Peek() => position < tokens.Count ? tokens[position] : "";
		protected string Next() => position < tokens.Count ? tokens[position++] : throw new HttpError(status, "Запрос оборван");

		protected bool Accept(string text)
		{
			if (!Peek().Equals(text, StringComparison.OrdinalIgnoreCase))
				return false;
			position++;
			return true;
		}

		protected void Expect(string text)
		{
			if (!Accept(text))
				throw new HttpError(status, $"Ожидалось '{text}' вместо '{Peek()}'");
		}
	}

	internal class Where : Tokens
	{
		private readonly JObject parameters;

		private Where(string text, JObject parameters) : base(@"'(?:[^']|'')*'|\d+(?:\.\d+)?|@\w+|<>|!=|<=|>=|[=<>(),]|[\w.]+", text, 400)
		{
			this.parameters = parameters;
		}

		public static Func<Func<string, object>, bool> Parse(string text, JObject parameters)
		{
			var parser = new Where(text, parameters);
			parser.Accept("where");
			if (parser.position == parser.tokens.Count)
				return row => true;
			var result = parser.Or();
			if (parser.position != parser.tokens.Count)
				throw new HttpError(400, $"Не удалось разобрать условие: {text}");
			return result;
		}

		public static object Value(JToken token)
		{
			if (token is JArray array)
				return array.Select(Value).ToArray();
			if (token?.Type == JTokenType.Integer || token?.Type == JTokenType.Float)
				return token.Value<decimal>();
			return token is JValue value ? value.Value : token?.ToString();
		}

		private Func<Func<string, object>, bool> Or()
		{
			var left = And();
			while (Accept("or")) {
				var (l, right) = (left, And());
				left = row => l(row) || right(row);
			}
			return left;
		}

		private Func<Func<string, object>, bool> And()
		{
			var left = Not();
			while (Accept("and")) {
				var (l, right) = (left, Not());
				left = row => l(row) && right(row);
			}
			return left;
		}

		private Func<Func<string, object>, bool> Not()
		{
			if (Accept("not")) {
				var inner = Not();
				return row => !inner(row);
			}
			if (Accept("(")) {
				var inner = Or();
				Expect(")");
				return inner;
			}
			var left = Operand();
			if (Accept("is")) {
				var negate = Accept("not");
				Expect("null");
				return row => (left(row) == null) != negate;
			}
			var not = Accept("not");
			if (Accept("in")) {
				var list = Operand();
				return row => (list(row) as object[] ?? new[] { list(row) }).Any(x => Compare(left(row), x) == 0) != not;
			}
			if (Accept("like")) {
				var pattern = Operand();
				return row => Like(left(row), pattern(row)) != not;
			}
			var op = Next();
			Func<int, bool> test = op == "=" ? c => c == 0 : op == "<>" || op == "!=" ? c => c != 0 : op == "<" ? c => c < 0
				: op == ">" ? c => c > 0 : op == "<=" ? c => c <= 0 : op == ">=" ? (Func<int, bool>)(c => c >= 0)
				: throw new HttpError(400, $"Неизвестная операция '{op}' в условии");
			var right = Operand();
			return row => Compare(left(row), right(row)) is int c && test(c);
		}

		private Func<Func<string, object>, object> Operand()
		{
			var text = Next();
			if (text.StartsWith("@")) {
				var name = text.Substring(1);
				var property = parameters.Properties().FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
					?? throw new HttpError(400, $"Не задан параметр {text}");
				var value = Value(property.Value);
				return row => value;
			}
			if (text.StartsWith("'") || Char.IsDigit(text[0]) || text.Equals("null", StringComparison.OrdinalIgnoreCase)) {
				object value = text.StartsWith("'") ? text.Substring(1, text.Length - 2).Replace("''", "'")
					: Char.IsDigit(text[0]) ? Decimal.Parse(text, CultureInfo.InvariantCulture) : (object)null;
				return row => value;
			}
			if (text == "(") {
				var items = new List<Func<Func<string, object>, object>> { Operand() };
				while (Accept(","))
					items.Add(Operand());
				Expect(")");
				return row => items.Select(x => x(row)).ToArray();
			}
			return row => row(text);
		}

		// SQL-like: null against anything is unknown (null); numbers, dates and text (without case) compare as such.
		private static int? Compare(object left, object right)
		{
			if (left == null || right == null)
				return null;
			if (IsNumber(left) && IsNumber(right))
				return Convert.ToDecimal(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(right, CultureInfo.InvariantCulture));
			if ((left is DateTime || right is DateTime) && AsDate(left) is DateTime l && AsDate(right) is DateTime r)
				return l.CompareTo(r);
			return String.Compare(Format(left), Format(right), StringComparison.OrdinalIgnoreCase);
		}

		private static DateTime? AsDate(object value) => value is DateTime date ? date
			: DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : (DateTime?)null;

		private static bool IsNumber(object value)
		{
			return value is decimal || value is bool || value is long || value is int
				|| value is string s && Decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
		}

		private static string Format(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();

		private static bool Like(object value, object pattern)
		{
			if (value == null || pattern == null)
				return false;
			var regex = "^" + Regex.Escape(Format(pattern)).Replace("%", ".*").Replace("_", ".") + "$";
			return Regex.IsMatch(Format(value), regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}
	}
}
