/*
 * Maps a TimeZoneInfo property to one string column that holds the zone's Id. A null zone is
 * stored as null, and reading looks the zone up again by that Id. The type is declared immutable,
 * so copying, merging and caching all hand back the same object.
 */
using System;
using System.Data.Common;
using NHibernate;
using NHibernate.Engine;
using NHibernate.SqlTypes;
using NHibernate.UserTypes;

namespace DaldeLia.Nhib
{
	public class TimeZoneInfoType : IUserType
	{
		public SqlType[] SqlTypes
		{
			get { return new[] { NHibernateUtil.String.SqlType }; }
		}

		public Type ReturnedType
		{
			get { return typeof (TimeZoneInfo); }
		}

		public bool IsMutable
		{
			get { return false; }
		}

		bool IUserType.Equals(object x, object y)
		{
			// This calls the static object.Equals, so two nulls are equal; otherwise the
			// TimeZoneInfo's own Equals decides.
			return Equals(x, y);
		}

		public int GetHashCode(object x)
		{
			return x.GetHashCode();
		}

		public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
		{
			var id = (string) NHibernateUtil.String.NullSafeGet(rs, names[0], session);
			// An Id that this machine does not know makes FindSystemTimeZoneById throw instead of
			// returning null.
			return id == null ? null : TimeZoneInfo.FindSystemTimeZoneById(id);
		}

		public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
		{
			NHibernateUtil.String.NullSafeSet(cmd, value == null ? null : ((TimeZoneInfo) value).Id, index, session);
		}

		public object DeepCopy(object value)
		{
			return value;
		}

		public object Replace(object original, object target, object owner)
		{
			return original;
		}

		public object Assemble(object cached, object owner)
		{
			return cached;
		}

		public object Disassemble(object value)
		{
			return value;
		}
	}
}
