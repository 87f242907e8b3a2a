/*
 * Exercises the DaldeLia.Core helpers through small sample types. Color is an int-keyed
 * Enumeration and Unit a string-keyed SymbolEnumeration, each exposing its instances as static
 * fields. The tests cover lookup, equality, ordering, XML round trips, hex parsing, UTC
 * conversion, string formatting, generic base-type checks and SQL type conversion.
 */
using System;
using System.Linq;
using DaldeLia.Core;
using DaldeLia.SqlServer;
using Xunit;

namespace MigratorFoo.Tests
{
    /// <summary>
    /// The private constructor makes the two static fields the only instances, so lookups can be
    /// checked by reference with Assert.Same.
    /// </summary>
    public class Color : Enumeration<Color>
    {
        public static readonly Color Red = new Color(1, "Red");
        public static readonly Color Blue = new Color(2, "Blue");

        private Color(int value, string displayName) : base(value, displayName)
        {
        }
    }

    /// <summary>
    /// Keys are symbols such as "m"; NhibTests maps this type through SymbolEnumerationType.
    /// </summary>
    public class Unit : SymbolEnumeration<Unit>
    {
        public static readonly Unit Kilogram = new Unit("kg", "Kilogram");
        public static readonly Unit Metre = new Unit("m", "Metre");

        private Unit(string value, string displayName) : base(value, displayName)
        {
        }
    }

    public class Note
    {
        public string Text { get; set; }
    }

    public class CoreTests
    {
        [Fact]
        public void EnumerationsLookUpCompareAndEquate()
        {
            Assert.Equal(new[] { Color.Red, Color.Blue }, Color.GetAll());
            Assert.Same(Color.Blue, Color.FromValue(2));
            Assert.Same(Color.Red, Color.FromDisplayName("Red"));
            Assert.Same(Unit.Metre, Unit.FromValue("m"));
            Assert.Same(Unit.Kilogram, Unit.FromDisplayName("Kilogram"));
            Assert.Same(Color.Blue, Color.FromValueOrDefault(2));
            // The OrDefault lookups return null for an unknown key, where FromValue and
            // FromDisplayName throw.
            Assert.Null(Color.FromValueOrDefault(7));
            Assert.Same(Unit.Metre, Unit.FromDisplayNameOrDefault("Metre"));
            Assert.Null(Unit.FromDisplayNameOrDefault("Inch"));
            Assert.True(Color.Red.Equals(Color.FromValue(1)));
            Assert.False(Color.Red.Equals(Color.Blue));
            Assert.False(Color.Red.Equals(null));
            // Color orders by its int value, 1 before 2; Metre compares greater than Kilogram.
            Assert.True(Color.Red.CompareTo(Color.Blue) < 0);
            Assert.True(Unit.Metre.CompareTo(Unit.Kilogram) > 0);
            Assert.Equal("Red", Color.Red.ToString());
        }

        [Fact]
        public void EnumerationsThrowOnUnknownValueOrDisplayName()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => Color.FromValue(9));
            Assert.Throws<ArgumentOutOfRangeException>(() => Unit.FromDisplayName("Inch"));
        }

        [Fact]
        public void XmlRoundTripsAndRefusesAnotherType()
        {
            var xml = new Note { Text = "hello" }.ToXml();
            Assert.Equal("hello", XmlUtil.LoadFromXml<Note>(xml).Text);
            // Loading the Note XML as another type gives null rather than throwing.
            Assert.Null(XmlUtil.LoadFromXml<string>(xml));
        }

        [Fact]
        public void HexStringsConvertWithOrWithoutPrefix()
        {
            // An optional 0x prefix is ignored, and each pair of hex digits becomes one byte:
            // "0aff" gives 0x0a, 0xff.
            Assert.Equal(new byte[] { 0x0a, 0xff }, ConvertUtil.StringToByteArray("0x0aff"));
            Assert.Equal(new byte[] { 0x12, 0x34 }, ConvertUtil.StringToByteArray("1234"));
        }

        [Fact]
        public void DatesBecomeUtcOffsets()
        {
            var utc = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            Assert.Equal(new DateTimeOffset(utc), utc.AsUtcDateTimeOffset());
            var local = utc.ToLocalTime();
            // A local-kind time is converted back to UTC, so the instant is unchanged and the
            // offset is zero.
            Assert.Equal(utc, local.AsUtcDateTimeOffset().UtcDateTime);
            Assert.Equal(TimeSpan.Zero, local.AsUtcDateTimeOffset().Offset);
        }

        [Fact]
        public void StringsFormat()
        {
            Assert.Equal("a-1", "{0}-{1}".DoFormat("a", 1));
#pragma warning disable CS0618
            Assert.Equal("b", "{0}".FormatEx("b"));
#pragma warning restore CS0618
        }

        [Fact]
        public void GenericBaseTypesAreFound()
        {
            Assert.True(typeof(Color).IsOfGenericBaseType(typeof(Enumeration<>)));
            Assert.True(ReflectionUtil.IsOfGenericBaseType<Unit>(typeof(EnumerationBase<,>)));
            // Unit reaches EnumerationBase<,> through SymbolEnumeration but does not derive from
            // Enumeration<>.
            Assert.False(typeof(Unit).IsOfGenericBaseType(typeof(Enumeration<>)));
            Assert.False(typeof(int).IsOfGenericBaseType(typeof(Enumeration<>)));
        }

        [Fact]
        public void GenericBaseTypeArgumentsAreChecked()
        {
            Assert.Throws<ArgumentNullException>(() => ((Type)null).IsOfGenericBaseType(typeof(Enumeration<>)));
            Assert.Throws<ArgumentNullException>(() => typeof(Color).IsOfGenericBaseType(null));
            // A generic interface definition is rejected with ArgumentException instead of being
            // answered false.
            Assert.Throws<ArgumentException>(() => typeof(Color).IsOfGenericBaseType(typeof(IComparable<>)));
        }

        [Fact]
        public void StringsConvertToSqlTypes()
        {
            Assert.Equal("abc", new string("abc".ToSqlChars().Value));
            Assert.Equal("abc", "abc".ToSqlString().Value);
            Assert.Equal("<a>1</a>", "<a>1</a>".ToSqlXml().Value);
        }
    }
}
