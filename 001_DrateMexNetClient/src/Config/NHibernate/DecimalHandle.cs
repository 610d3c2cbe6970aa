/*
 * Dapper handler that writes decimals unchanged and reads any column value into a decimal with
 * Convert.ToDecimal, so a long 5 becomes 5m.
 */
using System;
using System.Data;
using Dapper;

namespace DrateMex.Net.Client.Config.NHibernate
{
	class DecimalHandle : SqlMapper.TypeHandler<decimal>
	{
		public override void SetValue(IDbDataParameter parameter, decimal value)
		{
			parameter.Value = value;
		}

		public override decimal Parse(object value)
		{
			return Convert.ToDecimal(value);
		}

		public DbType DbType => DbType.Decimal;
	}
}
