/*
 * Maps an integer database column to a decimal property for NHibernate and also exposes the same
 * int/decimal conversion as a TypeConverter. Reads go through NullSafeGet, which reads an Int32
 * and converts it with ConvertFrom. Writes go through NullSafeSet, which converts with ConvertTo
 * and stores DBNull for null. Copy, assemble, disassemble and replace hand back the same object.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using NHibernate;
using NHibernate.Engine;
using NHibernate.SqlTypes;
using NHibernate.Type;
using NHibernate.UserTypes;

namespace DrateMex.Net.Client.Config.NHibernate
{
	public class DecimalToIntConverter : TypeConverter, IUserType
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(int);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(decimal);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is int)
				return (decimal)((int)value);
			throw new ArgumentException("Value isn't of type System.Int32");
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value), "Value can't be null");
			if (value is decimal)
				return (int)(decimal)value;
			throw new ArgumentException("Value isn't of type System.Decimal", nameof(value));
		}

		public override object CreateInstance(ITypeDescriptorContext context, IDictionary propertyValues)
		{
			return true;
		}

		/// <summary>
		/// The explicit implementation keeps this apart from object.Equals; NHibernate uses it with
		/// GetHashCode to detect changed values.
		/// </summary>
		bool IUserType.Equals(object x, object y)
		{
			if (x == y)
				return true;
			if (x == null || y == null)
				return false;
			return x.Equals(y);
		}

		public object Assemble(object cached, object owner)
		{
			return DeepCopy(cached);
		}

		public object DeepCopy(object value)
		{
			return value;
		}

		public object Disassemble(object value)
		{
			return DeepCopy(value);
		}

		public new int GetHashCode(object x)
		{
			if (x != null)
				return x.GetHashCode();
			return base.GetHashCode();
		}

		#pragma warning disable 108

		public bool IsMutable => true;

		public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
		{
			// Only the first column name is read, matching the single Int32 entry in SqlTypes.
			var integer = NHibernateUtil.Int32.NullSafeGet(rs, names[0], session);
			if (integer == null)
				return null;
			return ConvertFrom(null, null, integer);
		}
		public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
		{
			((IDataParameter)cmd.Parameters[index]).Value = value == null ? (object)DBNull.Value : ConvertTo(null, null, value, typeof(int));
		}
		public object Replace(object original, object target, object owner)
		{
			return original;
		}

		public SqlType[] SqlTypes => new SqlType[] { NHibernateUtil.Int32.SqlType };

		public Type ReturnedType => typeof(decimal);
	}
}
