/*
 * Rewrites the settings file so the column named Наименование по справочнику changes from Visible
 * 2 to Visible 0. A missing or empty file is skipped.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using DbMigrations;
	using System;
	using NHibernate.Dialect.Schema;
	using Config;
	using Dapper;
	using NHibernate.Hql.Ast;
	using NHibernate.Tool.hbm2ddl;
	using DrateMex.Net.Client.Helpers;
	using Common.Tools;
	using DrateMex.Net.Client.Config.NHibernate;
	using System.Data.Common;
	using System.IO;

	public class FixShowColumn : IDataMigration
	{
		public uint ExecuteOrder => 5;

		public void Up(DbConnection connection)
		{
			var configDir = new Client.Config.Config();
			var settingFile = new FileInfo(configDir.SettingsPath);
			if (!settingFile.Exists || settingFile.Length == 0) return;

			String jsonStoreFile = String.Empty;

			using (StreamReader sr = new StreamReader(configDir.SettingsPath))
			{
				jsonStoreFile = sr.ReadToEnd();
			}

			// This is a plain text replace. It matches only the exact layout with CRLF breaks and
			// eight spaces before Visible; any other formatting is written back unchanged.
			jsonStoreFile = jsonStoreFile.Replace("\"Name\": \"Наименование по справочнику\",\r\n        \"Visible\": 2,\r\n",
				"\"Name\": \"Наименование по справочнику\",\r\n        \"Visible\": 0,\r\n");

			using (StreamWriter sw = new StreamWriter(configDir.SettingsPath))
			{
				sw.Write(jsonStoreFile);
			}
		}
	}
}
