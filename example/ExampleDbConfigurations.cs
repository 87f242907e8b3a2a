/*
 * Declares a sample Shop entity that has two enumeration-style properties and a time zone, plus
 * two NHibernate configurations that automap it through Fluent NHibernate. The Example and Other
 * properties carry DbConfiguration attributes on a fixture class. Both call Build, and the only
 * difference between them is the database name. Build adds conventions from DaldeLia.Nhib and a
 * table-name convention to the automapping, then returns the finished Configuration.
 */
using System;
using DaldeLia.Core;
using DaldeLia.Nhib;
using DaldeLia.Nhib.MigratorFoo;
using FluentNHibernate.Automapping;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Conventions.Helpers;
using NHibernate.Cfg;
using SqlServerStandIn;

namespace Example
{
    public class Shade : Enumeration<Shade>
    {
        public static readonly Shade Light = new Shade(1, "Light");
        public static readonly Shade Dark = new Shade(2, "Dark");

        private Shade(int value, string displayName) : base(value, displayName)
        {
        }
    }

    public class Currency : SymbolEnumeration<Currency>
    {
        public static readonly Currency Euro = new Currency("EUR", "Euro");
        public static readonly Currency Dollar = new Currency("USD", "US Dollar");

        private Currency(string value, string displayName) : base(value, displayName)
        {
        }
    }

    public class Shop
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual Shade Shade { get; set; }
        public virtual Currency Currency { get; set; }
        public virtual TimeZoneInfo Zone { get; set; }

        public virtual string Title
        {
            // Null parts concatenate as empty text, so a Shop named Corner with no Currency gives
            // "Corner ()".
            get { return Name + " (" + Currency + ")"; }
        }
    }

    public class ExampleAutomapping : AutomappingConfigurationBase
    {
        public override bool ShouldMap(Type type)
        {
            // AutoMap scans the whole assembly that holds Shop, so this filter keeps Shade,
            // Currency and the other classes here from being mapped as entities.
            return type == typeof(Shop);
        }
    }

    [DbConfigurationFixture]
    public class ExampleDbConfigurations
    {
        [DbConfiguration("Example", true)]
        public static Configuration Example
        {
            get { return Build("MigratorFooExample"); }
        }

        [DbConfiguration("Other")]
        public static Configuration Other
        {
            get { return Build("MigratorFooOther"); }
        }

        // SQL Server here is the stand-in of stubs/SqlServerStandIn, listening on 127.0.0.1,14330.
        private static Configuration Build(string database)
        {
            return Fluently.Configure()
                .Database(MsSqlConfiguration.MsSql2008
                    .ConnectionString("Data Source=127.0.0.1,14330;Initial Catalog=" + database + ";User ID=sa;Password=StandIn")
                    .Driver<SqlServerStandInDriver>())
                .Mappings(m => m.AutoMappings.Add(AutoMap.AssemblyOf<Shop>(new ExampleAutomapping()).Conventions.Add(
                    new EnumerationTypeConvention(),
                    new SymbolEnumerationTypeConvention(),
                    new TimeZoneInfoTypeConvention(),
                    Table.Is(x => "`" + x.EntityType.Name + "`"))))
                .BuildConfiguration();
        }
    }
}
