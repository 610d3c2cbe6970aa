/*
 * Checks the database layer on a test database: a repeated InitDatabase leaves the schema and the
 * migration list as the first run made them, an entity saved through an async session reads back,
 * and three migrations repair or adjust existing rows. Each test runs InitDatabase with its config
 * first, then checks the tables through a separate Dapper connection from TestDatabase.Open. The
 * "Database" collection keeps these tests from running in parallel with other classes in that
 * collection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Models.Commands.Migrations;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Migrations;
using Xunit;

namespace DrateMex.Net.Tests
{
	[Collection("Database")]
	public class DataLayerTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test calls FreshConfig once.
		/// </summary>
		private readonly Client.Config.Config config = TestDatabase.FreshConfig();

		/// <summary>
		/// Builds a text snapshot of the 'data' schema: each column as "table.column type", sorted,
		/// then the sorted migration names, joined by newlines. Two equal snapshots mean no column
		/// or recorded migration changed.
		/// </summary>
		private string Schema()
		{
			using (var connection = TestDatabase.Open()) {
				var columns = connection.Query<string>("select concat(table_name, '.', column_name, ' ', column_type) from information_schema.columns where table_schema = 'data' order by 1");
				var migrations = connection.Query<string>("select Name from SchemaMigrations order by 1");
				return String.Join("\n", columns.Concat(migrations));
			}
		}

		[Fact]
		public void Fresh_database_gets_schema_and_every_migration_once()
		{
			AppBootstrapper.InitDatabase(config);
			// One SchemaMigrations row is expected for each non-abstract IDataMigration or
			// ISchemaMigration type in the client assembly.
			var migrations = Client.Config.NHibernate.NHibernate.Types(typeof(AppBootstrapper).Assembly)
				.Count(x => !x.IsAbstract && (typeof(Client.Models.IDataMigration).IsAssignableFrom(x) || typeof(Client.Models.ISchemaMigration).IsAssignableFrom(x)));
			var first = Schema();

			// A second run on the same database must apply nothing again, so the row count and the
			// snapshot stay as the first run left them.
			AppBootstrapper.InitDatabase(config);

			using (var connection = TestDatabase.Open())
				Assert.Equal(migrations, connection.ExecuteScalar<int>("select count(*) from SchemaMigrations"));
			Assert.Contains("stocks.reserved_quantity", first);
			Assert.Equal(first, Schema());
		}

		[Fact]
		public async Task Entity_saved_through_async_session_reads_back()
		{
			var env = AppBootstrapper.InitDatabase(config);
			var stock = new Stock { Quantity = 5, ReservedQuantity = 2 };

			await using (var session = await env.SessionAsync()) {
				await session.Save(stock);
				await session.Commit();
			}

			// Saving is what assigns the id; before Save it was Guid.Empty.
			Assert.NotEqual(Guid.Empty, stock.Id);
			// The raw column shows that ReservedQuantity is stored as reserved_quantity and that
			// the commit reached the database.
			using (var connection = TestDatabase.Open())
				Assert.Equal(2m, connection.ExecuteScalar<decimal>("select reserved_quantity from Stocks where Id = @id", new { id = stock.Id }));
			var read = await env.Query(s => s.Get<Stock>(stock.Id));
			Assert.Equal(5m, read.Quantity);
		}

		[Fact]
		public void Missing_foreign_key_is_restored_after_orphans_are_deleted()
		{
			AppBootstrapper.InitDatabase(config);
			using (var connection = TestDatabase.Open()) {
				// QuerySingle throws unless exactly one key links checklines to checks.
				var fk = connection.QuerySingle<string>("select constraint_name from information_schema.key_column_usage where table_schema = 'data' and table_name = 'checklines' and referenced_table_name = 'checks'");
				connection.Execute($"alter table checklines drop foreign key `{fk}`");
				// An orphan line whose DocId matches no check, which can exist only while the key
				// is dropped.
				connection.Execute("insert into checklines (Id, DocId) values (@id, @doc)", new { id = Guid.NewGuid().ToString(), doc = Guid.NewGuid().ToString() });

				new FixFK().Up(connection);

				// The orphan is deleted and the key is back.
				Assert.Equal(0, connection.ExecuteScalar<int>("select count(*) from checklines"));
				Assert.Equal(1, connection.ExecuteScalar<int>("select count(*) from information_schema.key_column_usage where table_schema = 'data' and table_name = 'checklines' and referenced_table_name = 'checks'"));

				// The order keys of an older database, whose deleted orders this client no longer maps: a sent line
				// whose order is gone no longer stops them.
				connection.Execute("create table deletedorders (Id int unsigned not null primary key)");
				connection.Execute("create table deletedorderlines (Id int unsigned not null primary key, OrderId int unsigned not null)");
				connection.Execute("insert into sentorderlines (OrderId) values (5)");

				new FixFKSentOrder().Up(connection);

				Assert.Equal(0, connection.ExecuteScalar<int>("select count(*) from sentorderlines"));
				// Both named constraints now exist even though the sent line pointed at order 5,
				// which has no row.
				Assert.Equal(2, connection.ExecuteScalar<int>("select count(*) from information_schema.referential_constraints where constraint_schema = 'data' and constraint_name in ('fk_sendorder_sendorderlines', 'fk_deleteorder_deleteorderlines')"));
			}
		}

		[Fact]
		public void Held_check_reserve_is_logged_beside_an_earlier_log_of_its_stock()
		{
			AppBootstrapper.InitDatabase(config);
			using (var connection = TestDatabase.Open()) {
				var stock = Guid.NewGuid().ToString();
				var check = Guid.NewGuid().ToString();
				// Quantity 10 with a check line of 3 on a status-1 check: the migration reserves
				// that line.
				connection.Execute("insert into Stocks (Id, Quantity, IsNew) values (@stock, 10, 0)", new { stock });
				// The log row that ReservedQuantity writes for a stock, under the stock's own id.
				connection.Execute("insert into StockLogs (Id, StockId, Property, Value) values (@stock, @stock, 'ReservedQuantity', '1')", new { stock });
				connection.Execute("insert into Checks (Id, Date, Status, Number) values (@check, @date, 1, 5)", new { check, date = DateTime.Today });
				connection.Execute("insert into CheckLines (Id, DocId, GuidStockId, Quantity) values (@line, @check, @stock, 3)", new { line = Guid.NewGuid().ToString(), check, stock });

				new ReserveForDelayedChecks().Up(connection);

				// 10 minus the line's 3 gives 7.
				Assert.Equal(7m, connection.ExecuteScalar<decimal>("select Quantity from Stocks where Id = @stock", new { stock }));
				// The earlier row, whose Id equals the stock's, plus one new row: the migration's
				// log entry must not clash with it.
				Assert.Equal(2, connection.ExecuteScalar<int>("select count(*) from StockLogs where StockId = @stock", new { stock }));
			}
		}
	}
}
