/*
 * Loads an assembly from a file path and collects each public Configuration-typed property of
 * every class marked with DbConfigurationFixtureAttribute, reading each value through reflection.
 * The outer class attaches an AssemblyResolve handler that looks for dependencies among the DLLs
 * under the loaded assembly's directory. That handler has to be in place before the load, and
 * Dispose detaches it. The nested worker runs the same scan but returns a dictionary keyed by
 * property name, with no attribute overrides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NHibernate.Cfg;

namespace DaldeLia.Nhib.MigratorFoo
{
    public class DbConfigurationReflector : IDisposable
    {
        private readonly string _configAssemblyPath;

        /// <summary>
        /// Runs the same scan as the outer GetAllConfigurations and maps property name to
        /// Configuration. Its base class lets an instance be used by reference across application
        /// domains.
        /// </summary>
        public class DbConfigReflectorWorker : MarshalByRefObject
        {
            public string ConfigAssemblyPath { get; set; }
            private Dictionary<string, Assembly> _assemblyCache = new Dictionary<string, Assembly>();

            public IDictionary<string, Configuration> GetAllConfigurations()
            {
                // load assembly
                var assembly = Assembly.Load(AssemblyName.GetAssemblyName(ConfigAssemblyPath));
                var types = assembly.GetTypes();

                // find class with the attribute "DbConfigurationFixtureAttribute"
                var dbConfigTypes = new List<Type>();
                var attribute = default(DbConfigurationFixtureAttribute);
                foreach (var t in types)
                {
                    attribute = (DbConfigurationFixtureAttribute)Attribute.GetCustomAttribute(t, typeof(DbConfigurationFixtureAttribute));

                    if (attribute != null)
                    {
                        dbConfigTypes.Add(t);
                    }
                }

                // iterate through all properties of each Configuration fixture class
                var properties = default(PropertyInfo[]);
                var configs = new Dictionary<string, Configuration>();
                foreach (var fixture in dbConfigTypes)
                {
                    properties = fixture.GetProperties();

                    foreach (var prop in properties)
                    {
                        // Only properties typed exactly as Configuration are taken, so subclasses
                        // fail this Equals check.
                        if (prop.PropertyType.Equals(typeof(Configuration)))
                        {
                            // Passing null as the target reads a static property, and an instance
                            // property here makes GetValue throw.
                            var cfgValue = (Configuration)prop.GetValue(null, null);
                            // TryAdd keeps the first value when two fixtures expose properties
                            // with the same name, so later duplicates are silently dropped.
                            configs.TryAdd(prop.Name, cfgValue);
                        }
                    }
                }

                return configs;
            }

            Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
            {
                string key = args.Name;

                // cache assembly references for future requests
                if (_assemblyCache.ContainsKey(key))
                    return _assemblyCache[args.Name];

                string execPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                var files = Directory.GetFiles(execPath, "*.dll");
                var assemblyPath = default(string);

                foreach (var file in files)
                {
                    assemblyPath = Path.Combine(execPath, file);

                    try
                    {
                        if (AssemblyName.GetAssemblyName(assemblyPath).FullName == key)
                        {
                            _assemblyCache.Add(key, Assembly.LoadFrom(assemblyPath));
                            return _assemblyCache[key];
                        }
                    }
                    catch
                    {
                    }
                }

                return null;
            }
        }

        public DbConfigurationReflector(string assemblyPath)
        {
            _configAssemblyPath = assemblyPath;
        }

        /// <summary>
        /// Searches the configuration assembly's directory and its subdirectories for a DLL whose
        /// full name matches the request exactly, including version and public key token. Files
        /// that cannot be read as assemblies throw and are skipped, and a null return when nothing
        /// matches lets the load fail.
        /// </summary>
        private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string key = args.Name;

            // A path with no directory part yields null here, which is replaced by an empty
            // string.
            var files = Directory.GetFiles(Path.GetDirectoryName(_configAssemblyPath) ?? string.Empty, "*.dll", SearchOption.AllDirectories);
            var assemblyPath = default(string);

            foreach (var file in files)
            {
                try
                {
                    assemblyPath = file;

                    var asmName = AssemblyName.GetAssemblyName(assemblyPath);

                    if (asmName.FullName != key)
                        continue;

                    return Assembly.LoadFrom(assemblyPath);
                }
                catch
                {
                }
            }

            return null;
        }

        public IEnumerable<DbConfiguration> GetAllConfigurations()
        {
            // Removing the handler first stops repeated calls from registering it twice, since
            // removing an absent handler does nothing.
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            // The handler must already be attached before this load and the GetTypes call, either
            // of which may ask for dependent assemblies.
            var assembly = Assembly.LoadFrom(_configAssemblyPath);
            var types = assembly.GetTypes();

            // find class with the attribute "DbConfigurationFixtureAttribute"
            var dbConfigTypes = (from t in types
                                 let attribute = (DbConfigurationFixtureAttribute)Attribute.GetCustomAttribute(t, typeof(DbConfigurationFixtureAttribute))
                                 where attribute != null
                                 select t).ToList();

            // iterate through all properties of each Configuration fixture class
            var configs = new List<DbConfiguration>();
            foreach (var fixture in dbConfigTypes)
            {
                // find nhibernate config file in this fixture
                var properties = fixture.GetProperties();

                // The name comes from the attribute when it has one, otherwise from the property.
                // For example, a property Main marked [DbConfiguration("reporting", true)] gives
                // Name reporting and IsDefault true, while an unmarked Main gives Main and false.
                // Unlike the worker, this keeps every duplicate name.
                configs.AddRange(from p in properties
                                 where p.PropertyType.Equals(typeof(Configuration))
                                 let attr = Attribute.GetCustomAttribute(p, typeof(DbConfigurationAttribute)) as DbConfigurationAttribute
                                 let isDefault = attr != null && attr.IsDefault
                                 let name = attr == null || attr.Name == null ? p.Name : attr.Name
                                 let nhibConfig = (Configuration)p.GetValue(null, null)
                                 select new DbConfiguration { NhibConfig = nhibConfig, IsDefault = isDefault, Name = name });
            }

            return configs;
        }

        /// <summary>
        /// Detaches the handler attached by GetAllConfigurations, though assemblies already loaded
        /// stay loaded.
        /// </summary>
        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
        }
    }
}
