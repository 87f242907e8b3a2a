/*
 * Keeps Fluent NHibernate automapping from mapping properties that are read-only and not
 * auto-properties, since there is no setter to load a column into; every other member follows the
 * default rules.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Conventions.AcceptanceCriteria;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Mapping;
using FluentNHibernate.MappingModel;
using NHibernate.Mapping;

namespace DaldeLia.Nhib
{
	public abstract class AutomappingConfigurationBase : DefaultAutomappingConfiguration
	{
		public override bool ShouldMap(FluentNHibernate.Member member)
		{
			// Auto-properties with a private or missing setter still pass this check, because
			// their backing field can be written.
			if (member.IsProperty && !member.CanWrite && !member.IsAutoProperty) return false;
			return base.ShouldMap(member);
		}
	}
}
