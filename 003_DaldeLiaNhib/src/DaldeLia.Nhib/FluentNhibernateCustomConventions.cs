/*
 * Extensions for Fluent mapping and NHibernate sessions: a long-text length shortcut, plus helpers
 * that query first and then return the existing match or persist the given object.
 */
using System;
using System.Linq.Expressions;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Instances;
using FluentNHibernate.Mapping;
using DaldeLia.Core;
using NHibernate;
using NHibernate.Linq;
using System.Linq;

namespace DaldeLia.Nhib
{
	public static class FluentNhibernateExtensions
	{
		public static PropertyPart MaxSize(this PropertyPart part)
		{
			return part.Length(10000);
		}
	}

	public static class SessionUtil
	{
		public static T EnsureDbEnum<T>(this ISession session, T dbEnum) where T : DbEnum
		{
			// Only InternalName is compared, so a stored row with the same name wins and the
			// passed instance is not saved.
			T de = session.Query<T>().FirstOrDefault(e => e.InternalName == dbEnum.InternalName);
			if (null == de)
			{
				de = dbEnum;
				session.Save(de);
			}
			return de;
		}

		public static T Ensure<T>(this ISession session, T entity, Expression<Func<T, bool>> existencePredicate) where T : class
		{
			T entInDb = session.Query<T>().FirstOrDefault(existencePredicate);
			if (entInDb == null)
			{
				// Unlike EnsureDbEnum's Save, SaveOrUpdate also handles an entity that already
				// carries an identifier.
				session.SaveOrUpdate(entity);
				return entity;
			}
			else
			{
				return entInDb;
			}
		}

		public static T GetSingle<T>(this ISession session, Expression<Func<T, bool>> predicate, bool throwIfNoneReturned = false) where T : class
		{
			// Takes the first match, so several matching rows do not cause an error.
			var result = session.Query<T>().FirstOrDefault(predicate);
			// A missing entity returns null unless throwIfNoneReturned is set.
			if (throwIfNoneReturned == true && result == null)
				throw new InvalidOperationException("No entity was found");
			return result;
		}
	}
}
