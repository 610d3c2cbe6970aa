/*
 * Removes the stored MinimumResidues.Items array from the settings file, skipping a missing or
 * empty file.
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

	public class FixShowColumnMinimumRedues : IDataMigration
	{
		public uint ExecuteOrder => 55;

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

			// Matches the quoted key, a colon and the array up to its first closing bracket.
			// Replace removes every occurrence.
			Regex regOrderLines = new Regex(@"\""MinimumResidues\.Items\"":\[.*?\]");
			if (regOrderLines.IsMatch(jsonStoreFile))
			{
				jsonStoreFile = regOrderLines.Replace(jsonStoreFile, "");

				// Unlike the order-column edit, the file is written only when the pattern matched,
				// so a file without the array keeps its content and timestamp.
				using (StreamWriter sw = new StreamWriter(configDir.SettingsPath))
				{
					sw.Write(jsonStoreFile);
				}
			}
		}
	}
}
