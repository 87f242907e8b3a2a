/*
 * Gives lookup entities a base keyed by an internal name. It also supplies a convention that makes
 * every property it is applied to unique, non-null and at most 256 characters long.
 */
using System;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Instances;
using FluentNHibernate.Mapping;
using DaldeLia.Core;
using NHibernate.UserTypes;

namespace DaldeLia.Nhib
{
	public abstract class DbEnum
	{
		public virtual string InternalName { get; private set; }

		protected DbEnum(string internalName)
		{
			InternalName = internalName;
		}

		/// <summary>
		/// The parameterless constructor leaves InternalName unset, so the ORM can create the
		/// object first and fill the name in later.
		/// </summary>
		protected DbEnum()
		{
		}
	}

	public class DbEnumConvention : FluentNHibernate.Conventions.IPropertyConvention
	{
		public void Apply(IPropertyInstance instance)
		{
			instance.Unique();
			instance.Not.Nullable();
			instance.Length(256);
		}
	}
}
