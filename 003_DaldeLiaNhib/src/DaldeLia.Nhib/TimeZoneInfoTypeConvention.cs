/*
 * Applies TimeZoneInfoType through Fluent's generic user-type convention base.
 */
using FluentNHibernate.Conventions;

namespace DaldeLia.Nhib
{
	public class TimeZoneInfoTypeConvention : UserTypeConvention<TimeZoneInfoType>
	{
	}
}
