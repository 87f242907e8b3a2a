using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DaldeLia.Core;

namespace DaldeLia.Nhib.MigratorFoo
{
    /// <summary>
    /// Built from XML by Load. The constructor defaults stay for elements the XML leaves out.
    /// </summary>
    [Serializable]
    public class MigrationConfiguration
    {
        public MigrationConfiguration()
        {
            // Empty rather than null, because MakePathAbsolute calls StartsWith on these values.
            DbConfigAssemblyPath = string.Empty;
            SchemaVersionTableName = "SchemaVersion";
            UpScriptsDirectory = string.Empty;
            DownScriptsDirectory = string.Empty;
        }

        public string DbConfigAssemblyPath { get; set; }

        public string SchemaVersionTableName { get; set; }

        public string UpScriptsDirectory { get; set; }

        public string DownScriptsDirectory { get; set; }

        public static MigrationConfiguration Load(string configPath, string buildConfig = "release")
        {
            var configDir = new DirectoryInfo(Path.GetDirectoryName(configPath) ?? string.Empty);

            if (!configDir.Exists)
            {
                throw new IOException("configPath does not exist: " + configPath);
            }

            var configContents = File.ReadAllText(configPath);
            var config = XmlUtil.LoadFromXml<MigrationConfiguration>(configContents);

            // Only paths starting with "." are resolved against the config file's folder. Any
            // other value is kept as written.
            config.DbConfigAssemblyPath = MakePathAbsolute(configDir.FullName, config.DbConfigAssemblyPath);

            // Find latest dll in path if there's a token
            if (config.DbConfigAssemblyPath.ToLowerInvariant().Contains("{config}"))
            {
                config.DbConfigAssemblyPath = FindNewestBuildConfig(config.DbConfigAssemblyPath, buildConfig);
            }

            config.UpScriptsDirectory = MakePathAbsolute(configDir.FullName, config.UpScriptsDirectory);
            config.DownScriptsDirectory = MakePathAbsolute(configDir.FullName, config.DownScriptsDirectory);
            return config;
        }

        /// <summary>
        /// Takes a path with a token in it "{config}". There can only be one wild carded path, but
        /// the path can be nested.
        /// Returns a single file path that has the most recently modified files from the directory
        /// files. Returns the optional buildConfig in the event that the files end up wildcarded
        /// at the end of the path.
        /// </summary>
        private static string FindNewestBuildConfig(string buildConfigPathWithToken, string defaultConfig)
        {
            // Example: "..\bin\{config}\Foo.dll" with buildConfig "debug" searches "..\bin\" and
            // every subfolder for Foo.dll. If no match is found, it returns
            // "..\bin\debug\Foo.dll".
            defaultConfig = defaultConfig ?? "release";

            // if the config isn't found return the default path
            var defaultPathString = buildConfigPathWithToken.Replace("{config}", defaultConfig);

            // find the non directory part of the path
            var fileName = buildConfigPathWithToken.Split('\\', '/').LastOrDefault();

            if (fileName is null)
            {
                return defaultPathString;
            }

            // find the directory part of the path and make sure it exists.
            var directoryPath = buildConfigPathWithToken.Substring(0, buildConfigPathWithToken.IndexOf("{config}", StringComparison.Ordinal));
            if (!Directory.Exists(directoryPath))
            {
                return defaultPathString;
            }

            // find the newest file that matches the filename
            var assemblyFiles = new DirectoryInfo(directoryPath).GetFiles(fileName, SearchOption.AllDirectories);
            // The most recently written match wins, whichever build folder it is in.
            var newestFile = assemblyFiles.OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();

            return newestFile == null ? defaultPathString : newestFile.FullName;
        }

        private static string MakePathAbsolute(string basePath, string pathToCheck)
        {
            if (!pathToCheck.StartsWith("."))
            {
                return pathToCheck;
            }

            return Path.Combine(basePath, pathToCheck);
        }
    }
}
