/*
 * Serializable holder pairing an NHibernate Configuration with its reported name and default flag.
 */
using System;
using NHibernate.Cfg;

namespace DaldeLia.Nhib.MigratorFoo
{
    [Serializable]
    public class DbConfiguration
    {
        public string Name { get; set; }
        public Configuration NhibConfig { get; set; }
        public bool IsDefault { get; set; }
    }
}
