/*
 * Edits the settings file rather than the database. It removes the stored
 * OrderLinesViewModel.Lines, SentLines and HistoryOrders JSON arrays and writes the text back. A
 * missing or empty file is left as it is.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using DbMigrations;
	using System;
	using System.Text.RegularExpressions;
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

	public class FixOrderColumn : IDataMigration
	{
		public uint ExecuteOrder => 65;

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

			// Matches the quoted key, a colon with no space, and the array up to the first closing
			// bracket. The lazy quantifier stops the match from running on into later arrays.
			Regex regOrderLines = new Regex(@"\""OrderLinesViewModel\.Lines\"":\[.*?\]");
			if (regOrderLines.IsMatch(jsonStoreFile))
			{
				jsonStoreFile = regOrderLines.Replace(jsonStoreFile, "");
			}
			Regex regSentLines = new Regex(@"\""OrderLinesViewModel\.SentLines\"":\[.*?\]");
			if (regSentLines.IsMatch(jsonStoreFile))
			{
				jsonStoreFile = regSentLines.Replace(jsonStoreFile, "");
			}
			Regex regOrders = new Regex(@"\""OrderLinesViewModel\.HistoryOrders\"":\[.*?\]");
			if (regOrders.IsMatch(jsonStoreFile))
			{
				jsonStoreFile = regOrders.Replace(jsonStoreFile, "");
			}

			// The file is rewritten even when none of the three patterns matched.
			using (StreamWriter sw = new StreamWriter(configDir.SettingsPath))
			{
				sw.Write(jsonStoreFile);
			}
		}
	}
}
