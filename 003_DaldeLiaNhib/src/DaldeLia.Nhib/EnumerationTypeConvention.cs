/*
 * A Fluent NHibernate convention that accepts properties whose type derives from Enumeration<> and
 * maps each of them with EnumerationType closed over that property's own type.
 */
using System;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.AcceptanceCriteria;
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
			// The open generic type is closed at runtime, so a property of type Color gets
			// EnumerationType<Color>.
			instance.CustomType(OpenType.MakeGenericType(instance.Property.PropertyType));
		}

		public void Accept(IAcceptanceCriteria<IPropertyInspector> criteria)
		{
			criteria.Expect(x => x.Property.PropertyType.IsOfGenericBaseType(typeof(Enumeration<>)));
		}
	}
}
