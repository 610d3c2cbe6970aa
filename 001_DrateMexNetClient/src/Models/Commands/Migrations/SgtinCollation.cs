/*
 * Converts sgtins.code and sgtin_items.sgtin to cp1251 with the cp1251_bin collation on non-SQLite
 * databases, keeping both as nullable VARCHAR(255).
 */
using System.Data.Common;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Migrations;
using Dapper;
using NHibernate.Dialect;
using NHibernate.Dialect.Schema;
using NHibernate.Tool.hbm2ddl;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	public class SgtinCollation : BaseMigration, ISchemaMigration
	{
		public uint ExecuteOrder => 61;

		public void Up(DbConnection connection)
		{
			if (connection.IsSqlite())
				return;
			// A binary collation compares codes byte by byte, so values that differ only in letter
			// case stay distinct.
			connection.Execute(@"ALTER TABLE sgtins CHANGE COLUMN code code VARCHAR(255) CHARACTER SET cp1251 COLLATE cp1251_bin DEFAULT NULL;
ALTER TABLE sgtin_items CHANGE COLUMN sgtin sgtin VARCHAR(255) CHARACTER SET cp1251 COLLATE cp1251_bin DEFAULT NULL;");
		}
	}
}
