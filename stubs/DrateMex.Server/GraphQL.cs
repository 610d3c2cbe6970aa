// Stand-in for the company server: the GraphQL operations of the client (Api, Reservation, Service), answered by
// top-level field name from what the server holds; the answer keeps only the fields the query selects (aliases,
// @include and @skip honoured). Fragments are not supported: the client sends none.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using DrateMex.Contract;
using Newtonsoft.Json.Linq;

namespace DrateMex.Server
{
	public partial class Server
	{
		private static readonly Dictionary<string, string> orderStatuses = new Dictionary<string, string> {
			{ "SENTED_ACCEPTED", "Оформлен, Принят аптекой" }, { "PARTIALLYACCEPTED", "Частично принят аптекой" },
			{ "PACKING", "В процессе сборки" }, { "PACKED", "Готов к выдаче" }, { "PURCHASED", "Выкуплен" },
			{ "DISBANDED", "Отменен аптекой" }, { "CANCELLED_BY_USER", "Отменен покупателем" },
			{ "CANCELLEDADMINISTRATIVELY", "Отменен административно" }, { "ACCEPTED", "Принят аптекой" },
		};
		private static readonly string[] closedStatuses = { "PURCHASED", "DISBANDED", "CANCELLED_BY_USER", "CANCELLEDADMINISTRATIVELY" };
		// Open marking exchange screens: session id -> the program copy (App id) that holds it.
		private readonly Dictionary<Guid, uint> markingSessions = new Dictionary<Guid, uint>();

		// Reservation orders as the reservation service gives them (id, guidId, addressId, commitTime, status,
		// statusDescription, amount, user {name, phoneNumber}, lines [{id, price, quantity, hidden, offer {stockGuidId}}]).
		public List<JObject> Orders { get; } = new List<JObject>();
		// Discounts of the "discounts" query (id, algorithm, description, autostartTime, autostopTime, lines [...]).
		public List<JObject> Discounts { get; } = new List<JObject>();
		// Product descriptions of the "description" query (id, name, descriptionText, composition, dosing, ...).
		public List<JObject> Descriptions { get; } = new List<JObject>();
		// Partner orders (id, addressId, number, date, status, isDisassembledRequired, reservedUntil,
		// lines [{id, quantity, price, stock {id}}]).
		public List<JObject> AsnaOrders { get; } = new List<JObject>();
		public List<ServerAddress> Addresses { get; } = new List<ServerAddress>();

		public JObject AddOrder(object order)
		{
			var value = order as JObject ?? JObject.FromObject(order);
			lock (sync)
				Orders.Add(value);
			return value;
		}

		public void AddAddress(uint id, string name, uint legalEntityId, string honestSignId = null, uint appId = 0)
		{
			lock (sync)
				Addresses.Add(new ServerAddress { Id = id, Name = name, LegalEntityId = legalEntityId, HonestSignId = honestSignId, AppId = appId });
		}

		private Answer GraphQL(JObject request, uint? appId)
		{
			var fields = new GraphQLDocument((string)request["query"], request["variables"] as JObject ?? new JObject())
				.Operation((string)request["operationName"]);
			var data = new JObject();
			var errors = new JArray();
			foreach (var field in fields) {
				try {
					data[field.Alias] = GraphQLDocument.Project(Resolve(field.Name, field.Args), field.Selections);
				}
				catch (HttpError e) {
					var error = new JObject { ["message"] = e.Message, ["path"] = new JArray(field.Alias) };
					if (e.Status == 400)
						return Answer.Json(new JObject { ["errors"] = new JArray(new JObject(error) { ["extensions"] = new JObject { ["code"] = "UserError" } }) }, 400);
					errors.Add(error);
					data[field.Alias] = null;
				}
			}
			return Answer.Json(errors.Count > 0 ? new JObject { ["data"] = data, ["errors"] = errors } : new JObject { ["data"] = data });
		}

		private JToken Resolve(string name, JObject args)
		{
			switch (Norm(name)) {
				case "orders":
					return new JArray(Orders.Where(x => Matches(x, args["where"] as JObject)));
				case "updateorder": {
					var order = Orders.FirstOrDefault(x => Same(Find(x, "guidId"), args["id"])) ?? throw new HttpError(400, "Заказ не найден");
					var status = (string)args["orderStatus"];
					if (closedStatuses.Contains((string)Find(order, "status")))
						throw new HttpError(400, "Заказ уже завершен, изменить его нельзя");
					Set(order, "status", status);
					Set(order, "statusDescription", orderStatuses.TryGetValue(status, out var text) ? text : status);
					return order;
				}
				case "ordersstatistics":
					return new JArray(Orders.Where(x => Same(Find(x, "addressId"), args["addressId"])));
				case "setunreservedquantity": {
					var ids = args["linesIds"].Select(x => x.ToString()).ToList();
					foreach (var line in Orders.SelectMany(x => Find(x, "lines") as JArray ?? new JArray()).OfType<JObject>())
						if (ids.Contains(Find(line, "id")?.ToString()))
							Set(line, "hidden", 1);
					return true;
				}
				case "description":
					return Descriptions.FirstOrDefault(x => Same(Find(x, "id"), args["id"]));
				case "asnaorders":
					return new JArray(AsnaOrders.Where(x => Same(Find(x, "addressId"), args["addressId"])));
				case "updateasnaorder": {
					var input = (JObject)args["input"];
					var order = AsnaOrder(input["orderId"]);
					if (!AsnaOrderAttr.StatusesEditableByStore.Contains(AsnaStatus(Find(order, "status"))))
						throw new HttpError(400, "Заказ уже оформлен, изменить его нельзя");
					foreach (var key in new[] { "status", "reservedUntil" })
						if (input[key] != null && input[key].Type != JTokenType.Null)
							Set(order, key, input[key]);
					return new JArray(order);
				}
				case "disassembleasnaorder": {
					var order = AsnaOrder(args["orderId"]);
					Set(order, "isDisassembledRequired", false);
					return new JArray(order);
				}
				case "discounts":
					// A single value stands for a list of one, as GraphQL coerces it.
					var types = args["types"] == null || args["types"].Type == JTokenType.Null ? null
						: (args["types"] as JArray ?? new JArray(args["types"])).Select(x => x.ToString()).ToList();
					return new JArray(Discounts.Where(x => types == null || types.Contains(Find(x, "algorithm")?.ToString())));
				case "checkhonestsignused": {
					var seans = (Guid)args["seansId"];
					var app = (uint)args["userId"];
					if ((bool?)args["close"] == true)
						markingSessions.Remove(seans);
					else
						markingSessions[seans] = app;
					return new JArray(markingSessions.Where(x => x.Key != seans && x.Value != app).Select(x => x.Value).Distinct()
						.SelectMany(x => Addresses.Where(a => a.AppId == x).Select(a => a.Id).DefaultIfEmpty()
							.Select(a => new JObject { ["user_Id"] = x, ["addressId"] = a })));
				}
				case "addresseshonestsign":
					return new JArray(Addresses.Where(x => x.LegalEntityId == (uint)args["userId"] && !String.IsNullOrEmpty(x.HonestSignId)).Select(x => x.HonestSignId));
				case "availableaddressesofshippingdoc": {
					var legalEntity = Addresses.FirstOrDefault(x => x.Id == (uint)args["addressId"])?.LegalEntityId;
					return new JObject { ["addresses"] = new JArray(Addresses.Where(x => x.LegalEntityId != legalEntity).Select(x => x.Id)) };
				}
				case "issinglelegalentity": {
					var legalEntity = Addresses.FirstOrDefault(x => x.Id == (uint)args["addressId"])?.LegalEntityId;
					return new JObject { ["isSingle"] = Addresses.All(x => x.LegalEntityId == legalEntity) };
				}
				case "deletedublsgtinactionsinserver":
					return DeleteDuplicateSgtins(args["docId"].ToString(), args["sgtins"].Select(x => x.ToString()).ToList(), args["id"].Select(x => x.ToString()).ToList());
				case "matchunpacksgtins": {
					var sscc = Rows("SgtinActions").FirstOrDefault(x => Same(Cell(x, "id"), args["ssccId"])) ?? throw new HttpError(500, "SSCC не найден");
					var sgtins = args["sgtins"].Select(x => x.ToString()).ToList();
					var codes = Rows("SgtinActions").Where(x => sgtins.Contains(Cell(x, "sgtin")?.ToString()) && !Hidden(x)).ToList();
					return Match(Cell(sscc, "docId"), codes);
				}
				case "editwaybillgtinandmatchsgtins": {
					var input = (JObject)args["input"];
					var line = Rows("WaybillLines").FirstOrDefault(x => Same(Cell(x, "id"), input["waybillLineId"])) ?? throw new HttpError(500, "Строка накладной не найдена");
					var table = tables["WaybillLines"];
					table.Set(Cell(line, "id").ToString(), Column(table.Data, "gtin")?.ColumnName ?? "Gtin", (string)input["gtin"], ++changes, Guid.Empty);
					var sgtinIds = input["sgtinIds"].Select(x => x.ToString()).ToList();
					return Match(Cell(line, "waybillId"), Rows("SgtinActions").Where(x => sgtinIds.Contains(Cell(x, "id")?.ToString())).ToList());
				}
			}
			throw new HttpError(500, $"Поле {name} не поддерживается");
		}

		// Codes of the same document with one of the given sgtins but an id not given are hidden as duplicates; the
		// remaining codes of the document are returned.
		private JArray DeleteDuplicateSgtins(string docId, List<string> sgtins, List<string> ids)
		{
			var rows = Rows("SgtinActions").Where(x => Same(Cell(x, "docId"), docId) && !Hidden(x)).ToList();
			foreach (var row in rows.Where(x => sgtins.Contains(Cell(x, "sgtin")?.ToString()) && !ids.Contains(Cell(x, "id")?.ToString())))
				tables["SgtinActions"].Set(Cell(row, "id").ToString(), Column(row.Table, "hidden").ColumnName, true, ++changes, Guid.Empty);
			return new JArray(rows.Where(x => !Hidden(x)).Select(ToJson));
		}

		// Unpacked codes against the lines of the waybill: by GTIN (the first 14 characters of the code), else by the
		// EAN-13 inside the GTIN.
		private JObject Match(object waybillId, List<DataRow> codes)
		{
			var lines = Rows("WaybillLines").Where(x => Same(Cell(x, "waybillId"), waybillId)).ToList();
			var matches = new JArray();
			var logs = new JArray();
			foreach (var group in codes.GroupBy(x => Gtin(Cell(x, "sgtin")?.ToString() ?? ""))) {
				var ean = group.Key.StartsWith("0") ? group.Key.Substring(1) : null;
				var byGtin = lines.Where(x => Same(Cell(x, "gtin"), group.Key)).ToList();
				var byEan = byGtin.Count > 0 || ean == null ? new List<DataRow>() : lines.Where(x => Same(Cell(x, "ean13") ?? Cell(x, "barcode"), ean)).ToList();
				var found = byGtin.Count > 0 ? byGtin : byEan;
				matches.Add(new JObject {
					["gtin"] = byEan.Count > 0 ? null : group.Key, ["ean13"] = byEan.Count > 0 ? ean : null, ["wasMatching"] = found.Count > 0,
					["sgtinActions"] = new JArray(group.Select(ToJson)), ["waybillLines"] = new JArray(found.Select(ToJson)),
				});
				logs.Add($"{group.Key}: кодов {group.Count()}, строк накладной {found.Count}");
			}
			return new JObject { ["matches"] = matches, ["logs"] = logs };
		}

		private JObject AsnaOrder(JToken id) => AsnaOrders.FirstOrDefault(x => Same(Find(x, "id"), id)) ?? throw new HttpError(400, "Заказ не найден");

		// The status as the client sends it (a number) or as it was stored (a name).
		private static AsnaOrderStatus AsnaStatus(JToken status) => status?.Type == JTokenType.Integer ? (AsnaOrderStatus)(int)status
			: (AsnaOrderStatus)Enum.Parse(typeof(AsnaOrderStatus), (string)status ?? nameof(AsnaOrderStatus.Created), true);

		private static string Gtin(string sgtin) => sgtin.Length >= 14 ? sgtin.Substring(0, 14) : sgtin;

		private IEnumerable<DataRow> Rows(string table)
		{
			return tables.TryGetValue(table, out var stored) ? stored.Rows.Values.Select(x => x.Row) : new DataRow[0];
		}

		private static DataColumn Column(DataTable table, string name) => table.Columns.Cast<DataColumn>().FirstOrDefault(x => Norm(x.ColumnName) == Norm(name));

		private static object Cell(DataRow row, string name)
		{
			var column = Column(row.Table, name);
			return column == null || row.IsNull(column) ? null : row[column];
		}

		private static bool Hidden(DataRow row) => Cell(row, "hidden") is object value && Convert.ToBoolean(value);

		private static JObject ToJson(DataRow row)
		{
			var result = new JObject();
			foreach (DataColumn column in row.Table.Columns)
				result[column.ColumnName] = row.IsNull(column) ? JValue.CreateNull() : JToken.FromObject(row[column]);
			return result;
		}

		private static bool Same(object left, object right) => left != null && right != null
			&& String.Equals(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase);

		internal static JToken Find(JObject value, string name) => value.Properties().FirstOrDefault(x => Norm(x.Name) == Norm(name))?.Value;

		private static void Set(JObject value, string name, JToken token)
		{
			var property = value.Properties().FirstOrDefault(x => Norm(x.Name) == Norm(name));
			if (property != null)
				property.Value = token;
			else
				value[name] = token;
		}

		// The filter input of HotChocolate style: { field: { eq: v } } or { field: { in: [..] } }.
		private static bool Matches(JObject value, JObject where)
		{
			return where == null || where.Properties().All(x => {
				var field = Find(value, x.Name);
				var condition = (JObject)x.Value;
				return (condition["eq"] == null || Same(field, condition["eq"]))
					&& (condition["in"] == null || condition["in"].Any(y => Same(field, y)));
			});
		}
	}

	public class ServerAddress
	{
		public uint Id { get; set; }
		public string Name { get; set; }
		public uint LegalEntityId { get; set; }
		public string HonestSignId { get; set; }
		// The program copy working at the address (for the marking exchange lock).
		public uint AppId { get; set; }
	}

	internal class GraphQLField
	{
		public string Alias, Name;
		public JObject Args = new JObject();
		public List<GraphQLField> Selections;
	}

	internal class GraphQLDocument : Tokens
	{
		private readonly JObject variables;

		public GraphQLDocument(string query, JObject variables)
			: base(@"""(?:[^""\\]|\\.)*""|-?\d+(?:\.\d+)?(?:[eE][+-]?\d+)?|\.\.\.|[{}()\[\]:$@!=]|[_A-Za-z]\w*", Regex.Replace(query ?? "", "#[^\n]*", ""), 500)
		{
			this.variables = variables;
		}

		// The top-level fields of the named operation (or of the first one).
		public List<GraphQLField> Operation(string name)
		{
			while (position < tokens.Count) {
				string operationName = null;
				if (tokens[position] != "{") {
					position++;
					if (Peek() != "(" && Peek() != "{" && Peek() != "@")
						operationName = Next();
					// Variable definitions are skipped whole, so a default value declared there is
					// ignored: a variable missing from the request's variables reads as null here,
					// unlike a GraphQL server, which uses the declared default.
					if (Accept("(")) {
						for (var depth = 1; depth > 0; position++)
							depth += tokens[position] == "(" ? 1 : tokens[position] == ")" ? -1 : 0;
					}
				}
				var fields = SelectionSet();
				if (name == null || name == operationName)
					return fields;
			}
			throw new HttpError(500, $"Операция {name} не найдена");
		}

		public static JToken Project(JToken value, List<GraphQLField> selections)
		{
			if (value is JArray array)
				return new JArray(array.Select(x => Project(x, selections)));
			if (selections == null || !(value is JObject obj))
				return value ?? JValue.CreateNull();
			// A __typename selection is dropped from the answer here, unlike a GraphQL server,
			// which answers it with the name of the object's type.
			return new JObject(selections.Where(x => x.Name != "__typename")
				.Select(x => new JProperty(x.Alias, Project(Server.Find(obj, x.Name), x.Selections))));
		}

		private List<GraphQLField> SelectionSet()
		{
			Expect("{");
			var fields = new List<GraphQLField>();
			while (!Accept("}")) {
				var first = Next();
				var field = new GraphQLField { Alias = first, Name = Accept(":") ? Next() : first };
				field.Args = Arguments();
				var included = true;
				while (Accept("@")) {
					var directive = Next();
					var condition = (bool?)Arguments()["if"] ?? true;
					// A directive other than include or skip leaves the field included here,
					// unlike a GraphQL server, which rejects a query using a directive it doesn't
					// define.
					included &= directive == "include" ? condition : directive != "skip" || !condition;
				}
				if (Peek() == "{")
					field.Selections = SelectionSet();
				if (included)
					fields.Add(field);
			}
			return fields;
		}

		private JObject Arguments()
		{
			var args = new JObject();
			if (Accept("("))
				while (!Accept(")")) {
					var name = Next();
					Expect(":");
					args[name] = Value();
				}
			return args;
		}

		private JToken Value()
		{
			var text = Next();
			if (text == "$")
				return variables[Next()]?.DeepClone() ?? JValue.CreateNull();
			if (text == "[") {
				var list = new JArray();
				while (!Accept("]"))
					list.Add(Value());
				return list;
			}
			if (text == "{") {
				var obj = new JObject();
				while (!Accept("}")) {
					var name = Next();
					Expect(":");
					obj[name] = Value();
				}
				return obj;
			}
			if (text.StartsWith("\"") || Char.IsDigit(text[0]) || text[0] == '-' || text == "true" || text == "false" || text == "null")
				return JToken.Parse(text);
			return text;
		}
	}
}
