using System;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Conventions.Instances;
using DaldeLia.Core;
using NHibernate.UserTypes;

namespace DaldeLia.Nhib
{
	public class EnumerationTypeConvention : IUserTypeConvention
	{
		static readonly Type OpenType = typeof (EnumerationType<>);

		public void Apply(IPropertyInstance instance)
		{
			instance.CustomType(OpenType.MakeGenericType(instance.Property.PropertyType));
		}
	}
}
