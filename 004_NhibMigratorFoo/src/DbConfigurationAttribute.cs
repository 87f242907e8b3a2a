/*
 * Marker attributes read by DbConfigurationReflector: the class attribute selects the types whose
 * Configuration properties are collected, and the property attribute overrides each property's
 * reported name and default flag.
 */
using System;

namespace DaldeLia.Nhib.MigratorFoo
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public class DbConfigurationAttribute : Attribute
    {
        public string Name { get; private set; }
        public bool IsDefault { get; private set; }

        /// <summary>
        /// Leaving name null makes the reflector fall back to the property's own name.
        /// </summary>
        public DbConfigurationAttribute(string name = null, bool isDefault = false)
        {
            Name = name;
            IsDefault = isDefault;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class DbConfigurationFixtureAttribute : Attribute
    {
        public bool IsDefault { get; private set; }

        public DbConfigurationFixtureAttribute(bool isDefault = true)
        {
            IsDefault = isDefault;
        }
    }
}
