/*
 * Maps a SymbolEnumeration<T> property to a string column for NHibernate. Reading turns the column
 * text into the matching instance through EnumerationBase<T, string>.FromValue. Writing stores the
 * instance's Value string, and a SQL literal is that string wrapped in single quotes.
 */
using System;
using System.Data;
using System.Data.Common;
using DaldeLia.Core;
using NHibernate.Dialect;
using NHibernate.Engine;
using NHibernate.SqlTypes;
using NHibernate.Type;

namespace DaldeLia.Nhib
{
	public class SymbolEnumerationType<T> : PrimitiveType where T : SymbolEnumeration<T>
	{
		public SymbolEnumerationType() : base(new SqlType(DbType.String))
		{
		}

		public override object Get(DbDataReader rs, int index, ISessionImplementor session)
		{
			// The raw column value is converted to text first, so FromValue always gets a string
			// key such as "m".
			return EnumerationBase<T, string>.FromValue(Convert.ToString(rs[index]));
		}

		public override object Get(DbDataReader rs, string name, ISessionImplementor session)
		{
			// Resolves the column name to its ordinal and reuses the index overload, so both read
			// paths share one conversion.
			return Get(rs, rs.GetOrdinal(name), session);
		}

		public override Type ReturnedClass
		{
			get { return typeof (T); }
		}

		public override object FromStringValue(string xml)
		{
			return EnumerationBase<T, string>.FromValue(xml);
		}

		public override string Name
		{
			get { return "SymbolEnumeration"; }
		}

		public override void Set(DbCommand cmd, object value, int index, ISessionImplementor session)
		{
			cmd.Parameters[index].Value = ((SymbolEnumeration<T>) value).Value;
		}

		public override string ObjectToSQLString(object value, Dialect dialect)
		{
			return "'" + ((SymbolEnumeration<T>) value).Value + "'";
		}

		public override Type PrimitiveClass
		{
			get { return typeof (string); }
		}

		public override object DefaultValue
		{
			get { return null; }
		}
	}
}
