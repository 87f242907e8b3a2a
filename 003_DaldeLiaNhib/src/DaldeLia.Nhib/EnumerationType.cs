/*
 * Maps classes derived from Enumeration<T> onto an Int32 column. A read converts the stored
 * integer back to an instance through EnumerationBase<T, int>.FromValue, and a write stores the
 * instance's Value.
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
	public class EnumerationType<T> : PrimitiveType where T : Enumeration<T>
	{
		public EnumerationType() : base(new SqlType(DbType.Int32))
		{
		}

		public override object Get(DbDataReader rs, int index, ISessionImplementor session)
		{
			int enumOrdinal = Convert.ToInt32(rs[index]);

			return EnumerationBase<T, int>.FromValue(enumOrdinal);
		}

		public override object Get(DbDataReader rs, string name, ISessionImplementor session)
		{
			// Resolves the column name to its ordinal, then hands off to the index overload so
			// both read paths convert values the same way.
			int index = rs.GetOrdinal(name);

			return Get(rs, index, session);
		}

		public override Type ReturnedClass
		{
			get { return typeof (T); }
		}

		public override object FromStringValue(string xml)
		{
			// The string form is the integer value, so "3" finds the member whose Value is 3, and
			// text that is not a number makes int.Parse throw.
			return EnumerationBase<T, int>.FromValue(int.Parse(xml));
		}

		public override string Name
		{
			get { return "Enumeration"; }
		}

		public override void Set(DbCommand cmd, object value, int index, ISessionImplementor session)
		{
			var parm = cmd.Parameters[index];
			var val = (Enumeration<T>) value;
			// A null enumeration is written as -1, not as database NULL.
			parm.Value = null == val ? -1 : val.Value;
		}

		public override string ObjectToSQLString(object value, Dialect dialect)
		{
			return value.ToString();
		}

		public override Type PrimitiveClass
		{
			get { return typeof (int); }
		}

		public override object DefaultValue
		{
			get { return 0; }
		}
	}
}
