using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Common.NHibernate;
using Dapper;
using DbMigrations;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Cfg.MappingSchema;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping.ByCode;
using Environment = NHibernate.Cfg.Environment;

namespace DrateMex.Net.Client.Config.NHibernate
{
	/// <summary>
	/// The program's NHibernate set-up: the configuration mapped by convention from the entity classes, the session
	/// factory and the migrations that bring the database to that mapping.
	/// </summary>
	public class NHibernate
	{
		// Classes named in snake_case (table and columns), unlike the PascalCase plural tables of the older classes.
		private static readonly HashSet<string> modernTypes = new HashSet<string> {
			"BonusCard", "BonusCardDetail", "CheckLineSgtin", "CheckVideo", "ClientDocumentLog", "DiscountBonus",
			"DocumentLog", "MkbCatalogName", "ProductGroup", "ProductGroupItem", "Sgtin",
			"SgtinAction", "StockPromotion", "StockSnapshoot",
		};

		// Tables not named after the plural of their class.
		private static readonly Dictionary<string, string> tableNames = new Dictionary<string, string> {
			{ "MarkupAssortment", "MarkupAssortment" },
			{ "SgtinAction", "sgtin_items" },
			{ "ClientDocumentLog", "document_logs" },
		};

		// Columns that the reports' SQL names in snake_case on the PascalCase tables.
		private static readonly HashSet<string> snakeColumns = new HashSet<string> { "AccountingDate" };
		// Columns that the SQL names apart from their property (st.WaybillGuidId AS WaybillId; a check line's lot).
		private static readonly Dictionary<string, string> columnNames = new Dictionary<string, string> {
			{ "Stock.WaybillId", "WaybillGuidId" }, { "Stock.WaybillLineId", "WaybillLineGuidId" }, { "Stock.ReturnedToSupplier", "returned" },
			{ "CheckLine.Stock", "GuidStockId" },
		};

		// Entities of the contract shared with the server (namespace DrateMex.Contract).
		private static readonly HashSet<string> contractEntities = new HashSet<string> { "StockLog" };
		// Entities that their callers know in the namespace of the stock screens.
		private static readonly HashSet<string> inventoryEntities = new HashSet<string> { "CatalogName", "Package", "Priority" };

		private static readonly HashSet<Type> basicTypes = new HashSet<Type> {
			typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
			typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal), typeof(char), typeof(string),
			typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(byte[]),
		};

		public Configuration Configuration { get; private set; }
		public ISessionFactory Factory { get; private set; }
		public bool IsSqlite { get; private set; }

		public static bool IsModernType(Type type)
		{
			return modernTypes.Contains(type.Name);
		}

		/// <summary>
		/// Builds the configuration and the session factory for the database of the connection string; the Dapper
		/// conventions are set here too, since Dapper runs on the same connections.
		/// </summary>
		public void Init(string connectionString, bool isSqlite = false)
		{
			IsSqlite = isSqlite;
			SqlMapper.AddTypeHandler(new DateTimeHandle());
			SqlMapper.AddTypeHandler(new DecimalHandle());
			DefaultTypeMap.MatchNamesWithUnderscores = true;

			Configuration = new Configuration();
			Configuration.DataBaseIntegration(x => {
				if (isSqlite) {
					x.Driver<SQLite20Driver>();
					x.Dialect<SQLiteDialect>();
				}
				else {
					x.Driver<DevartDriver>();
					x.Dialect<MySQL57Dialect>();
				}
				x.ConnectionString = connectionString;
				x.KeywordsAutoImport = Hbm2DDLKeyWords.AutoQuote;
			});
			// BaseNotify, the base of many entities, has non-virtual public members; proxies leave them alone.
			Configuration.SetProperty(Environment.UseProxyValidator, "false");
			Configuration.AddMapping(Mapping(typeof(NHibernate).Assembly));
			Factory = Configuration.BuildSessionFactory();
		}

		/// <summary>
		/// Brings the database to the mapping: the schema migrations, the schema update, then the data migrations.
		/// AppBootstrapper.NHibernate must already be this instance, since the migrations read it.
		/// </summary>
		public void Migrate()
		{
			using (var session = Factory.OpenStatelessSession())
				new Migrator(Configuration).Migrate(session.Connection);
		}

		private static bool IsEntity(Type type)
		{
			if (!type.IsClass || type.IsAbstract || type.IsNested || type.IsGenericType
				|| type.IsDefined(typeof(IgnoreAttribute), false))
				return false;
			var ns = type.Namespace ?? "";
			if (!(ns == "DrateMex.Net.Client.Models" || ns.StartsWith("DrateMex.Net.Client.Models.")
				|| ns == "DrateMex.Contract" && contractEntities.Contains(type.Name)
				|| ns == "DrateMex.Net.Client.ViewModels.Inventory" && inventoryEntities.Contains(type.Name)))
				return false;
			PropertyInfo id;
			try {
				id = Property(type, "Id");
				type.GetProperties().Select(x => x.PropertyType).ToArray();
			}
			catch (Exception e) when (e is TypeLoadException || e is System.IO.FileNotFoundException) {
				// A class that holds WPF types (a print form, a grid's settings) does not load where WPF does not run.
				return false;
			}
			return id != null && id.CanWrite && id.GetGetMethod().IsVirtual;
		}

		// By name, the most derived one where a class hides a property of its base.
		private static PropertyInfo Property(Type type, string name)
		{
			return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => x.Name == name);
		}

		private static bool IsPersistent(PropertyInfo property)
		{
			var getter = property.GetGetMethod();
			if (getter == null || !getter.IsVirtual || !property.CanWrite || property.GetIndexParameters().Length > 0
				|| property.IsDefined(typeof(IgnoreAttribute), true) || IsHidden(property))
				return false;
			var type = property.PropertyType;
			return IsBasic(type) || IsEntity(type) || ElementType(type) != null;
		}

		// A base property that a subclass hides with its own ("new", as WaybillLine.VitallyImportant bool?
		// over BaseLine's bool): only the subclass's is mapped, else NHibernate sees the name twice.
		private static bool IsHidden(PropertyInfo property)
		{
			return property.ReflectedType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Any(x => x.Name == property.Name && x.DeclaringType != property.DeclaringType
					&& property.DeclaringType.IsAssignableFrom(x.DeclaringType));
		}

		private static bool IsBasic(Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			return type.IsEnum || basicTypes.Contains(type);
		}

		// The entity of an IList<T> (mapped as a bag) or ISet<T> property.
		private static Type ElementType(Type type)
		{
			if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(IList<>) && type.GetGenericTypeDefinition() != typeof(ISet<>))
				return null;
			var element = type.GetGenericArguments()[0];
			return IsEntity(element) ? element : null;
		}

		// The many-to-one of the element that points back at the owner of a collection, if any.
		private static PropertyInfo BackReference(PropertyInfo collection)
		{
			var owner = collection.ReflectedType;
			return ElementType(collection.PropertyType).GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.FirstOrDefault(x => IsPersistent(x) && x.PropertyType.IsAssignableFrom(owner));
		}

		private static string TableName(Type type)
		{
			if (tableNames.TryGetValue(type.Name, out var name))
				return name;
			var plural = Plural(type.Name);
			return IsModernType(type) ? SnakeCase(plural) : plural;
		}

		private static string ColumnName(Type entity, PropertyInfo property)
		{
			if (columnNames.TryGetValue(entity.Name + "." + property.Name, out var column))
				return column;
			var snake = IsModernType(entity) || property.IsDefined(typeof(SnakeCaseAttribute), true) || snakeColumns.Contains(property.Name);
			var name = snake ? SnakeCase(property.Name) : property.Name;
			if (IsEntity(property.PropertyType))
				name += snake ? "_id" : "Id";
			return name;
		}

		// Stock -> Stocks, Address -> Addresses, Company -> Companies, StorageShelf -> StorageShelves, Settings stays.
		private static string Plural(string name)
		{
			if (Regex.IsMatch(name, "(ss|us|x|ch|sh)$"))
				return name + "es";
			if (name.EndsWith("s"))
				return name;
			if (Regex.IsMatch(name, "[^aeiou]y$"))
				return name.Substring(0, name.Length - 1) + "ies";
			if (name.EndsWith("lf"))
				return name.Substring(0, name.Length - 1) + "ves";
			return name + "s";
		}

		// CheckLineSgtin -> check_line_sgtin
		private static string SnakeCase(string name)
		{
			return Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "_").ToLowerInvariant();
		}

		private static HbmMapping Mapping(Assembly assembly)
		{
			var mapper = new ConventionModelMapper();
			mapper.IsEntity((type, declared) => IsEntity(type));
			mapper.IsRootEntity((type, declared) => IsEntity(type) && !IsEntity(type.BaseType));
			mapper.IsPersistentProperty((member, declared) => member is PropertyInfo property && IsPersistent(property));
			// The id is Id alone: a column named after its class (Prices.PriceId) is a plain one.
			mapper.IsPersistentId((member, declared) => member.Name == "Id");
			mapper.IsVersion((member, declared) => member.Name == "Version"
				&& typeof(IHasVersion).IsAssignableFrom(member.ReflectedType));
			// IList collections are bags, ISet ones sets.
			mapper.IsBag((member, declared) => member is PropertyInfo property && ElementType(property.PropertyType) != null
				&& property.PropertyType.GetGenericTypeDefinition() == typeof(IList<>));
			mapper.IsSet((member, declared) => member is PropertyInfo property && ElementType(property.PropertyType) != null
				&& property.PropertyType.GetGenericTypeDefinition() == typeof(ISet<>));
			mapper.IsOneToMany((member, declared) => member is PropertyInfo property
				&& ElementType(property.PropertyType) != null && BackReference(property) != null);
			mapper.IsManyToMany((member, declared) => member is PropertyInfo property
				&& ElementType(property.PropertyType) != null && BackReference(property) == null);

			mapper.BeforeMapClass += (inspector, type, map) => {
				map.Table(TableName(type));
				// The version is declared here; IsVersion only keeps it out of the plain properties.
				if (typeof(IHasVersion).IsAssignableFrom(type))
					map.Version(Property(type, "Version"), x => { });
				var id = Nullable.GetUnderlyingType(Property(type, "Id").PropertyType) ?? Property(type, "Id").PropertyType;
				map.Id(x => {
					x.Column(IsModernType(type) ? "id" : "Id");
					// A copy of the program keeps the id the server gave it, its App-Id.
					if (type == typeof(Models.App))
						x.Generator(Generators.Assigned);
					else if (id == typeof(uint) || id == typeof(int) || id == typeof(ulong) || id == typeof(long))
						x.Generator(Generators.Native);
					// A marking document keeps the id the marking system gave it.
					else if (id == typeof(Guid) && type != typeof(Models.HonestSign.MarkingDocument))
						x.Generator(Generators.GuidComb);
					else
						x.Generator(Generators.Assigned);
				});
			};
			mapper.BeforeMapProperty += (inspector, member, map) => {
				var property = (PropertyInfo)member.LocalMember;
				map.Column(x => {
					x.Name(ColumnName(member.GetContainerEntity(inspector), property));
					// Flags, numbers and enums are "NOT NULL DEFAULT 0", as the tables the migrations build.
					var type = property.PropertyType;
					if (type.IsEnum || type.IsPrimitive || type == typeof(decimal)) {
						x.NotNullable(true);
						x.Default(0);
					}
				});
			};
			mapper.BeforeMapManyToOne += (inspector, member, map) => {
				map.Column(ColumnName(member.GetContainerEntity(inspector), (PropertyInfo)member.LocalMember));
				// A product names its catalog form by GuidId (Products.CatalogGuidId = Catalogs.GuidId).
				if (member.LocalMember.ReflectedType.Name == "Product" && member.LocalMember.Name == "Catalog") {
					map.Column("CatalogGuidId");
					map.PropertyRef("GuidId");
				}
				// A minimum residue names its product by GuidId too (MinimumResidues.ProductId = Products.GuidId).
				if (member.LocalMember.ReflectedType.Name == "MinimumResidue" && member.LocalMember.Name == "Product")
					map.PropertyRef("GuidId");
				// A card's setter recomputes its discount from the type's ranges: loading writes the field, as a
				// stateless session cannot read the type it has not fetched.
				if (member.LocalMember.ReflectedType.Name == "DiscountCard" && member.LocalMember.Name == "DiscountType")
					map.Access(Accessor.Field);
			};
			// Lists map as bags, sets (DiscountType.Ranges) as sets, both the same way.
			mapper.BeforeMapBag += (inspector, member, map) => Collection(inspector, member, map);
			mapper.BeforeMapSet += (inspector, member, map) => Collection(inspector, member, map);
			void Collection(IModelInspector inspector, PropertyPath member, ICollectionPropertiesMapper map) {
				var property = (PropertyInfo)member.LocalMember;
				var back = BackReference(property);
				if (back != null) {
					// The lines belong to their document: saved, updated and deleted with it.
					map.Key(x => x.Column(ColumnName(ElementType(property.PropertyType), back)));
					map.Inverse(true);
					map.Cascade(Cascade.All | Cascade.DeleteOrphans);
				}
				else {
					// GiftCardsGroup.Addresses -> giftcardsgroupaddresses (GiftCardsGroupId, AddressId)
					var owner = member.GetContainerEntity(inspector);
					map.Table(owner.Name + property.Name);
					map.Key(x => x.Column(owner.Name + "Id"));
				}
			}
			mapper.BeforeMapManyToMany += (inspector, member, map) => {
				var element = ElementType(((PropertyInfo)member.LocalMember).PropertyType);
				map.Column(element.Name + "Id");
			};

			var entities = Types(assembly).Where(IsEntity).ToArray();
			return mapper.CompileMappingFor(entities);
		}

		// The types of the assembly that load: where WPF does not run (tests under Mono) the views are left aside.
		public static Type[] Types(Assembly assembly)
		{
			try {
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e) {
				return e.Types.Where(x => x != null).ToArray();
			}
		}
	}
}
