using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;
using Miletia.Common.Logging;

namespace Miletia.Agent.Core.Configuration
{
    /// <summary>
    /// Locates and parses the agent configuration file and holds the shared assembly registry used
    /// by the parsers.
    /// </summary>
    internal static class ConfigurationHelper
    {
        /// <summary>
        /// Filename for the XML configuration file
        /// </summary>
        private const string CONFIG_FILE = "Miletia.config.xml";

        /// <summary>
        /// [ConfigFile] XML root node name
        /// </summary>
        private const string XML_ROOT = "miletia";

        /// <summary>
        /// [ConfigFile/assemblies] XML assemblies root node name
        /// </summary>
        public const string XML_ASSEMBLIES = "assemblies";

        /// <summary>
        /// [ConfigFile/assemblies/assembly] XML assembly node name
        /// </summary>
        public const string XML_ASSEMBLY = "assembly";

        /// <summary>
        /// [ConfigFile/assemblies/assembly|name] XML assembly name attribute name
        /// </summary>
        public const string XML_ASSEMBLY_NAME = "name";

        /// <summary>
        /// [ConfigFile/assemblies/assembly|file] XML assembly file attribute name
        /// </summary>
        public const string XML_ASSEMBLY_FILE = "file";

        /// <summary>
        /// [ConfigFile/adapters] XML adapters root node name
        /// </summary>
        private const string XML_ADAPTERS = "adapters";

        /// <summary>
        /// [ConfigFile/adapters/adapter] XML adapter node name
        /// </summary>
        public const string XML_ADAPTER = "adapter";

        /// <summary>
        /// [ConfigFile/adapters/adapter|assembly] XML adapter assembly attribute name
        /// </summary>
        public const string XML_ADAPTER_ASSEMBLY = "assembly";

        /// <summary>
        /// [ConfigFile/adapters/adapter|type] XML adapter type attribute name
        /// </summary>
        public const string XML_ADAPTER_TYPE = "type";

        /// <summary>
        /// [ConfigFile/commands] XML commands root node name
        /// </summary>
        private const string XML_COMMANDS = "commands";

        /// <summary>
        /// [ConfigFile/commands/command] XML command node name
        /// </summary>
        public const string XML_COMMAND = "command";

        /// <summary>
        /// [ConfigFile/commands/command|adapter] XML command adapter attribute name
        /// </summary>
        public const string XML_COMMAND_ADAPTER = "adapter";

        /// <summary>
        /// [ConfigFile/commands/command|type] XML command type attribute name
        /// </summary>
        public const string XML_COMMAND_TYPE = "type";

        /// <summary>
        /// [ConfigFile/serializers] XML serializers root node name
        /// </summary>
        private const string XML_SERIALIZERS = "serializers";

        /// <summary>
        /// [ConfigFile/serializers/serializer] XML serializer node name
        /// </summary>
        public const string XML_SERIALIZER = "serializer";

        /// <summary>
        /// [ConfigFile/serializers/serializer|assembly] XML serializer assembly attribute name
        /// </summary>
        public const string XML_SERIALIZER_ASSEMBLY = "assembly";

        /// <summary>
        /// [ConfigFile/serializers/serializer|type] XML serializer type attribute name
        /// </summary>
        public const string XML_SERIALIZER_TYPE = "type";

        /// <summary>
        /// [ConfigFile/managers] XML managers root node name
        /// </summary>
        private const string XML_MANAGERS = "managers";

        /// <summary>
        /// [ConfigFile/managers/manager] XML manager node name
        /// </summary>
        public const string XML_MANAGER = "manager";

        /// <summary>
        /// [ConfigFile/managers/manager|name] XML manager name attribute name
        /// </summary>
        public const string XML_MANAGER_NAME = "name";

        /// <summary>
        /// [ConfigFile/managers/manager|handler] XML manager handler attribute name
        /// </summary>
        public const string XML_MANAGER_HANDLER = "handler";

        /// <summary>
        /// [ConfigFile/managers/manager|serializer] XML manager serializer attribute name
        /// </summary>
        public const string XML_MANAGER_SERIALIZER = "serializer";

        /// <summary>
        /// Assemblies referenced by the XML configuration file
        /// </summary>
        public static readonly IDictionary<string, IConfigAssembly> ConfigAssemblies =
            new Dictionary<string, IConfigAssembly>();

        /// <summary>
        /// LoadFile 
        /// </summary>
        /// <returns>FileStream</returns>
        private static Stream LoadFile()
        {
            // The file is searched for in order: relative to the current directory, then the
            // explicit current directory path, then the web application bin directory.
            Stream file = null;
            try
            {
                if (File.Exists(CONFIG_FILE))
                    file = File.Open(CONFIG_FILE,
                        FileMode.Open, FileAccess.Read, FileShare.Read);
                else if (
                    File.Exists(Path.Combine(Directory.GetCurrentDirectory(),
                        CONFIG_FILE)))
                    file =
                        File.Open(Path.Combine(Directory.GetCurrentDirectory(), CONFIG_FILE),
                            FileMode.Open, FileAccess.Read, FileShare.Read);
                else
                {
                    // This is the ASP.NET bin folder when the agent runs inside a web application.
                    var path = HttpRuntime.BinDirectory;
                    if (!string.IsNullOrEmpty(path))
                    {
                        path = Path.Combine(path, CONFIG_FILE);
                        if (File.Exists(path))
                            file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Access errors are logged and swallowed, so a missing or unreadable file yields
                // an empty configuration rather than an exception.
                Logger.GetLogger().Error(ex);
            }

            // The warning reports only the current directory path even when other locations were
            // also searched.
            if (file == null)
                Logger.GetLogger().Warn("the file {0} was not found",
                    Path.Combine(Directory.GetCurrentDirectory(), CONFIG_FILE));
            return file;
        }

        /// <summary>
        /// LoadXmlDocument
        /// </summary>
        /// <returns>XmlDocument</returns>
        private static XmlDocument LoadXmlDocument()
        {
            var doc = new XmlDocument();
            var file = LoadFile();
            // With no file, the document stays empty, its root is null, and parsing logs the
            // missing root node.
            if (file != null) doc.Load(file);
            return doc;
        }

        /// <summary>
        /// ParseConfigXml
        /// </summary>
        public static void ParseConfigXml()
        {
            Logger.GetLogger().Debug("Parse Config file xml");
            var doc = LoadXmlDocument();
            var root = doc.DocumentElement;
            // Sections are processed in document order, and each parser resolves references only
            // against earlier sections. Assemblies must therefore precede adapters and
            // serializers, and adapters must precede commands.
            if (root != null && root.Name.ToLower() == XML_ROOT)
                foreach (XmlNode node in root.ChildNodes)
                    switch (node.Name.ToLower())
                    {
                        case XML_ASSEMBLIES:
                            ConfigAssembly.ParseAssemblies(node);
                            break;
                        case XML_ADAPTERS:
                            ConfigAdapter.ParseAdapters(node);
                            break;
                        case XML_COMMANDS:
                            ConfigCommand.ParseCommands(node);
                            break;
                        case XML_SERIALIZERS:
                            ConfigSerializer.ParseSerializers(node);
                            break;
                        case XML_MANAGERS:
                            ConfigManager.ParseManagers(node);
                            break;
                    }
            else
            {
                Logger.GetLogger().Error("The root node 'Miletia' is missing");
                if (root != null)
                    Logger.GetLogger().Error("Actual root node is {0}", root.Name);
            }
        }

        /// <summary>
        /// GetFullNameType
        /// </summary>
        public static string GetFullNameType(string type, IConfigAssembly assembly)
        {
            // Returns an empty string when type is empty, or when a bare type name has no usable
            // assembly to qualify it.
            var fullNameType = string.Empty;
            if (!string.IsNullOrEmpty(type))
            {
                // A name without a comma gets ", AssemblyName" appended, e.g. "Ns.Foo" with
                // assembly "Plugins" becomes "Ns.Foo, Plugins".
                if (type.Split(',').Length <= 1)
                {
                    if (assembly != null && !string.IsNullOrEmpty(assembly.Name))
                        fullNameType = string.Format("{0}, {1}", type, assembly.Name);
                }
                else
                {
                    // Spaces are removed before comparison, so "Ns.Foo, Plugins" has the assembly
                    // part "Plugins".
                    var assemblyName = type.Split(',')[1];
                    // A qualified name is kept only when no assembly is given or it names a
                    // different assembly; a name that matches the given assembly becomes empty.
                    if (assembly == null || string.IsNullOrEmpty(assembly.Name) ||
                        assemblyName.Replace(" ", "") != assembly.Name)
                        fullNameType = type;
                }
            }
            return fullNameType;
        }

        /// <summary>
        /// GetAssembly
        /// </summary>
        public static IConfigAssembly GetAssembly(string type)
        {
            // Returns null unless the assembly part of the type name is a registered assembly
            // name.
            IConfigAssembly assembly = null;
            var assemblyName = string.Empty;
            // Callers must pass a non-null type, since Split is called directly on it.
            var splitResult = type.Split(',');
            if (splitResult.Length > 1)
                assemblyName = splitResult[1].Replace(" ", "");
            if (!string.IsNullOrEmpty(assemblyName) && ConfigAssembly.GetConfigAssemblies().ContainsKey(assemblyName))
                assembly = ConfigAssembly.GetConfigAssemblies()[assemblyName];
            return assembly;
        }
    }
}
