/*
 * Dapper handler for DateTime: parameters are written as UTC, and values read back, including
 * strings parsed with DateTime.Parse, are converted to local time.
 */
using System;
using System.Data;
using Dapper;

namespace DrateMex.Net.Client.Config.NHibernate
{
	class DateTimeHandle : SqlMapper.TypeHandler<DateTime>
	{
		public override void SetValue(IDbDataParameter parameter, DateTime value)
		{
			parameter.Value = value.ToUniversalTime();
		}

		public override DateTime Parse(object value)
		{
			if (value is string s)
				return DateTime.Parse(s).ToLocalTime();
			return ((DateTime)value).ToLocalTime();
		}

		public DbType DbType => DbType.DateTime;
	}
}
