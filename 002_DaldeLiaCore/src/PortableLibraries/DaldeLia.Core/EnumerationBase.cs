/*
 * Provides typed enumerations: a subclass declares its members as public static fields of its own
 * type, and GetAll finds them by reflection. FromValue and FromDisplayName look members up through
 * Parse and throw when nothing matches. The OrDefault lookups return null instead. Equality,
 * hashing and ordering all use the stored value, and equality also needs the same runtime type.
 * Enumeration fixes the value type to int, and SymbolEnumeration fixes it to string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DaldeLia.Core
{
    /// <summary>
    /// TEnum is the deriving class itself, so the static lookups return the concrete member type
    /// without a cast.
    /// </summary>
    public abstract class EnumerationBase<TEnum, TValue> : IComparable
        where TEnum : EnumerationBase<TEnum, TValue>
        where TValue : IComparable
    {
        private readonly TValue _value;
        private readonly string _displayName;

        private EnumerationBase()
        {
        }

        protected EnumerationBase(TValue value, string displayName)
            : this()
        {
            _value = value;
            _displayName = displayName;
        }

        public TValue Value
        {
            get { return _value; }
        }

        public string DisplayName
        {
            get { return _displayName; }
        }

        public override string ToString()
        {
            return DisplayName;
        }

        public static IEnumerable<TEnum> GetAll()
        {
            var type = typeof(TEnum);
            // DeclaredOnly keeps only fields declared on TEnum itself, and OfType then drops any
            // static field that is not a TEnum or holds null.
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);

            return fields.Select(info => info.GetValue(null)).OfType<TEnum>();
        }

        public override bool Equals(object obj)
        {
            var otherValue = obj as EnumerationBase<TEnum, TValue>;

            if (otherValue == null)
            {
                return false;
            }

            // Two different enumeration classes that happen to share a value, such as 1, are not
            // equal.
            bool typeMatches = GetType().Equals(obj.GetType());
            bool valueMatches = _value.Equals(otherValue.Value);

            return typeMatches && valueMatches;
        }

        public override int GetHashCode()
        {
            // This uses only the value, which stays consistent with Equals because equal members
            // always have equal values.
            return _value.GetHashCode();
        }

        public static TEnum FromValue(TValue value)
        {
            return Parse(value, "value", item => item.Value.Equals(value));
        }

        public static TEnum FromDisplayName(string displayName)
        {
            return Parse(displayName, "display name", item => item.DisplayName == displayName);
        }

        /// <summary>
        /// When several members match, the first declared one wins. When none match, it throws
        /// ArgumentOutOfRangeException, and the message names the value, the kind of lookup and
        /// TEnum.
        /// </summary>
        private static TEnum Parse<TK>(TK value, string description, Func<TEnum, bool> predicate)
        {
            var matchingItem = GetAll().FirstOrDefault(predicate);

            if (matchingItem == null)
            {
                var message = string.Format("'{0}' is not a valid {1} in {2}", value, description, typeof(TEnum));
                throw new ArgumentOutOfRangeException(nameof(value), message);
            }

            return matchingItem;
        }

        public virtual int CompareTo(object other)
        {
            // An argument that is not an EnumerationBase of the same type arguments throws
            // InvalidCastException.
            return Value.CompareTo(((EnumerationBase<TEnum, TValue>)other).Value);
        }

        public static TEnum FromValueOrDefault(int enumerationValue)
        {
            // SingleOrDefault returns null when nothing matches and throws
            // InvalidOperationException when more than one member matches.
            return GetAll().SingleOrDefault(e => e.Value.Equals(enumerationValue));
        }

        public static TEnum FromDisplayNameOrDefault(string displayName)
        {
            return GetAll().SingleOrDefault(e => e.DisplayName == displayName);
        }
    }

    public abstract class Enumeration<TEnum> : EnumerationBase<TEnum, int>
        where TEnum : EnumerationBase<TEnum, int>
    {
        protected Enumeration(int value, string displayName) : base(value, displayName)
        {
        }
    }

    public abstract class SymbolEnumeration<TEnum> : EnumerationBase<TEnum, string>
       where TEnum : EnumerationBase<TEnum, string>
    {
        protected SymbolEnumeration(string symbolValue, string displayName) : base(symbolValue, displayName)
        {
        }
    }
}
