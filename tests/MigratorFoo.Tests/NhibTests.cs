/*
 * Builds one NHibernate configuration and session factory for the whole class in a static
 * constructor, using the SQLite dialect and exporting the schema before any test runs. Gadget is
 * automapped alone with the enumeration and time-zone conventions, and Flavour alone with the
 * DbEnum convention. The tests save and reload entities to check the custom user types and inspect
 * the built mapping to see which type each convention chose. They also check the EnsureDbEnum,
 * Ensure and GetSingle session helpers.
 */
using System;
using System.Linq;
using DaldeLia.Nhib;
using FluentNHibernate.Automapping;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Type;
using SqlServerStandIn;
using Xunit;

namespace MigratorFoo.Tests
{
    /// <summary>
    /// Virtual members let NHibernate proxy the entity; Label has only a getter and must stay
    /// unmapped.
    /// </summary>
    public class Gadget
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual int Count { get; set; }
        public virtual Color Color { get; set; }
        public virtual Unit Unit { get; set; }
        public virtual TimeZoneInfo Zone { get; set; }

        public virtual string Label
        {
            get { return Name + "!"; }
        }
    }

    /// <summary>
    /// The protected parameterless constructor is for NHibernate when it loads rows; Id's protected
    /// setter keeps outside code from assigning it.
    /// </summary>
    public class Flavour : DbEnum
    {
        public Flavour(string internalName) : base(internalName)
        {
        }

        protected Flavour()
        {
        }

        public virtual int Id { get; protected set; }
    }

    public class NhibTests
    {
        private static readonly Configuration Config;
        private static readonly ISessionFactory Factory;

        static NhibTests()
        {
            Config = Fluently.Configure()
                .Database(SQLiteConfiguration.Standard.ConnectionString("Initial Catalog=nhib").Driver<SqlServerStandInDriver>())
                .Mappings(m =>
                {
                    // Each AutoMap call gets a Mapping that admits exactly one type, so one call's
                    // conventions never reach the other type. Name is overridden with MaxSize,
                    // which gives the column length of 10000 checked later.
                    m.AutoMappings.Add(AutoMap.AssemblyOf<Gadget>(new Mapping(typeof(Gadget)))
                        .Conventions.Add(new EnumerationTypeConvention(), new SymbolEnumerationTypeConvention(), new TimeZoneInfoTypeConvention())
                        .Override<Gadget>(g => g.Map(x => x.Name).MaxSize()));
                    m.AutoMappings.Add(AutoMap.AssemblyOf<Gadget>(new Mapping(typeof(Flavour))).Conventions.Add<DbEnumConvention>());
                })
                .BuildConfiguration();
            // Create(false, true) runs the schema script without printing it, before the factory
            // is built.
            new SchemaExport(Config).Create(false, true);
            Factory = Config.BuildSessionFactory();
        }

        private class Mapping : AutomappingConfigurationBase
        {
            private readonly Type _type;

            public Mapping(Type type)
            {
                _type = type;
            }

            public override bool ShouldMap(Type type)
            {
                return type == _type;
            }
        }

        [Fact]
        public void UserTypesStoreValuesAndLoadBackEqual()
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
            int id;
            using (var session = Factory.OpenSession())
            {
                id = (int)session.Save(new Gadget { Name = "g", Count = 3, Color = Color.Blue, Unit = Unit.Metre, Zone = zone });
                // Flush sends the insert, so the raw SQL query below sees the row within the same
                // session.
                session.Flush();
                var raw = session.CreateSQLQuery("select Color, Unit, Zone from Gadget where Id = " + id).UniqueResult<object[]>();
                // The raw columns show the stored forms: Color as its int value read back as a
                // long, Unit as its symbol, and Zone as its time-zone id.
                Assert.Equal(new object[] { 2L, "m", "Europe/Berlin" }, raw);
            }

            // A new session has an empty cache, so the values are read from the columns, and the
            // enumerations come back as the same instances.
            using (var session = Factory.OpenSession())
            {
                var loaded = session.Get<Gadget>(id);
                Assert.Same(Color.Blue, loaded.Color);
                Assert.Same(Unit.Metre, loaded.Unit);
                Assert.Equal(zone, loaded.Zone);
                Assert.Equal("g!", loaded.Label);
            }
        }

        [Fact]
        public void ConventionsTakeOnlyTheirPropertiesAndSkipComputedOnes()
        {
            var mapping = Config.GetClassMapping(typeof(Gadget));
            Assert.IsType<EnumerationType<Color>>(mapping.GetProperty("Color").Type);
            Assert.IsType<SymbolEnumerationType<Unit>>(mapping.GetProperty("Unit").Type);
            // FromStringValue parses the text form: "2" gives Blue and "m" gives Metre.
            Assert.Same(Color.Blue, ((NullableType)mapping.GetProperty("Color").Type).FromStringValue("2"));
            Assert.Same(Unit.Metre, ((NullableType)mapping.GetProperty("Unit").Type).FromStringValue("m"));
            Assert.IsType<Int32Type>(mapping.GetProperty("Count").Type);
            Assert.IsType<StringType>(mapping.GetProperty("Name").Type);
            Assert.DoesNotContain(mapping.PropertyIterator, p => p.Name == "Label");
            Assert.Equal(10000, mapping.GetProperty("Name").ColumnIterator.OfType<NHibernate.Mapping.Column>().Single().Length);
        }

        [Fact]
        public void EnsureDbEnumReturnsTheStoredRow()
        {
            using (var session = Factory.OpenSession())
            {
                var first = session.EnsureDbEnum(new Flavour("sweet"));
                var second = session.EnsureDbEnum(new Flavour("sweet"));
                // The second call finds the stored row and returns that object instead of
                // inserting a duplicate.
                Assert.Same(first, second);
                Assert.Equal(1, session.Query<Flavour>().Count(f => f.InternalName == "sweet"));
            }

            var column = Config.GetClassMapping(typeof(Flavour)).GetProperty("InternalName").ColumnIterator.OfType<NHibernate.Mapping.Column>().Single();
            // The convention makes InternalName unique, not null and 256 characters long.
            Assert.True(column.Unique && !column.IsNullable && column.Length == 256);
        }

        [Fact]
        public void EnsureAndGetSingleFindStoredEntities()
        {
            using (var session = Factory.OpenSession())
            {
                var saved = session.Ensure(new Gadget { Name = "once", Color = Color.Red, Unit = Unit.Kilogram }, g => g.Name == "once");
                // When the predicate matches a stored entity, Ensure returns it and ignores the
                // new object.
                Assert.Same(saved, session.Ensure(new Gadget { Name = "once" }, g => g.Name == "once"));
                Assert.Same(saved, session.GetSingle<Gadget>(g => g.Name == "once", true));
                Assert.Null(session.GetSingle<Gadget>(g => g.Name == "never"));
                // With the throw flag set, GetSingle throws when nothing matches; without it, it
                // returns null.
                Assert.Throws<InvalidOperationException>(() => session.GetSingle<Gadget>(g => g.Name == "never", true));
            }
        }
    }
}
