/*
 * Finds plugin assemblies in per-plugin subfolders, loads them into the current application domain
 * and keeps one wrapper for each folder that yields an IManagerPlugin instance. Loading runs once,
 * from the constructor, the first time Instance is read. A caller then passes each wrapper with
 * its stored PluginPoco to InitializePlugin, which fills the record's metadata and copies its
 * identifier onto the wrapper. Identifier-based methods such as GetPlugin, GetPluginExtension and
 * GetInventoryPluginsCommand find a plugin by the identifier that InitializePlugin set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Miletia.Common.Commands.Plugin;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Manager.PluginsEngine
{
    /// <summary>
    /// Manage remote client plugins
    /// </summary>
    public class PluginsManager : IPluginsManager
    {
        private static PluginsManager instance;

        private static readonly object lockObject = new object();

        /// <summary>
        /// Every DLL loaded from any plugin folder, kept so OnResolveAssembly can return them by
        /// full name.
        /// </summary>
        private readonly IList<Assembly> loadedAssemblies;
        private readonly IList<PluginWrapper> plugins;

        /// <summary>
        /// Loaded assemblies that reference an assembly whose name contains FluentNHibernate.
        /// </summary>
        private readonly IList<Assembly> mappingsAssemblies;

        public static PluginsManager Instance
        {
            get
            {
                // Double-checked locking: the lock is taken only while no instance exists yet, and
                // the inner check stops two racing threads from both constructing and loading
                // plugins twice.
                if ( instance == null )
                {
                    lock ( lockObject )
                    {
                        if ( instance == null )
                        {
                            instance = new PluginsManager();
                        }
                    }
                }
                return instance;
            }
        }

        private PluginsManager()
        {
            loadedAssemblies = new List<Assembly>();
            mappingsAssemblies = new List<Assembly>();
            plugins = new List<PluginWrapper>();
            // Runs last, after the lists it fills have been created.
            LoadPlugins();
        }

        private Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            // Returns null when no loaded plugin assembly has that exact full name, so the
            // runtime's normal resolution failure applies.
            return loadedAssemblies.FirstOrDefault( x => x.FullName == args.Name );
        }

        private void CreateJunction(DirectoryInfo binDirectory)
        {
            try
            {
                // Acts only when the directory above binDirectory has no Plugins subfolder; the
                // paths passed to Utils.CreateJunction are relative.
                if ( binDirectory?.Parent != null && binDirectory.Parent.GetDirectories( "Plugins" ).Length == 0 )
                {
                    Utils.CreateJunction( @"..\Plugins", "Plugins" );
                }
            }
            catch ( Exception ex )
            {
                // Failures are logged and swallowed, so plugin loading goes on without the
                // junction.
                Logger.GetLogger( this ).Error( ex );
            }
        }

        private void LoadPlugins()
        {
            // Registered before any plugin DLL is loaded, so dependencies between plugin
            // assemblies can be resolved from loadedAssemblies.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

            // The plugins folder is resolved against the process's current directory, not the
            // executable's location.
            var pluginsDirectory = new DirectoryInfo( Path.Combine( Directory.GetCurrentDirectory(), ManagerConfiguration.PluginsFolder ) );
            if ( !pluginsDirectory.Exists )
            {
                pluginsDirectory.Create();
            }

            if ( pluginsDirectory.Exists )
            {
                CreateJunction( pluginsDirectory.Parent );
                var directories = pluginsDirectory.GetDirectories();
                // Each immediate subdirectory is treated as one plugin; DLLs placed directly in
                // the plugins folder are not scanned.
                foreach ( DirectoryInfo pluginDirectory in directories )
                {
                    LoadPlugin( pluginDirectory );
                }
            }
        }

        public IList<Assembly> GetMappingsAssemblies()
        {
            return mappingsAssemblies;
        }

        private void LoadPlugin(DirectoryInfo pluginDirectory)
        {
            var wrapper = new PluginWrapper();
            Logger.GetLogger( this ).Debug( "New plugin directory found : {0} - Load it !", pluginDirectory.Name );
            var assemblyFiles = pluginDirectory.GetFiles( "*.dll" );
            foreach ( FileInfo assemblyFile in assemblyFiles )
            {
                try
                {
                    // Reads the assembly identity from the file, then loads it by that name.
                    var assemblyName = AssemblyName.GetAssemblyName( assemblyFile.FullName );
                    Assembly assembly = AppDomain.CurrentDomain.Load( assemblyName );
                    Logger.GetLogger( this ).Debug( "Assembly loaded : {0} ({1})", assembly, assemblyFile.FullName );
                    loadedAssemblies.Add( assembly );
                    // Matches the interface by its simple name rather than by type, and takes only
                    // the first exported type that implements it.
                    Type pluginType = assembly.GetExportedTypes().FirstOrDefault( x => x.GetInterface( typeof( IManagerPlugin ).Name, false ) != null );
                    if ( pluginType != null )
                    {
                        // Needs a public parameterless constructor; otherwise the exception is
                        // caught below and the DLL is skipped.
                        var plugin = Activator.CreateInstance( pluginType ) as IManagerPlugin;
                        if ( plugin != null )
                        {
                            // If several DLLs in one folder contain a plugin type, the one
                            // processed last replaces the earlier ones in the wrapper.
                            wrapper.Plugin = plugin;
                            wrapper.Assembly = assembly;
                            // The plugin folder's Localization subfolder is registered both in the
                            // static path list and with the current Localization instance.
                            Localization.pathToLocalizationFiles.Add( Path.Combine( pluginDirectory.FullName, "Localization" ) );
                            Localization.Instance.AddPluginLocalization( Path.Combine( pluginDirectory.FullName, "Localization" ) );
                        }
                    }
                    // Checked for every DLL in the folder, whether or not it contained a plugin
                    // type.
                    if ( assembly.GetReferencedAssemblies().Any( y => y.Name.Contains( "FluentNHibernate" ) ) )
                    {
                        mappingsAssemblies.Add( assembly );
                    }
                }
                catch ( Exception ex )
                {
                    // A DLL that fails to load or inspect is logged and skipped, and the remaining
                    // files are still processed.
                    Logger.GetLogger( this ).Error( ex );
                }
            }

            // A folder whose DLLs give no plugin instance is dropped, although its assemblies stay
            // in loadedAssemblies.
            if ( wrapper.Plugin != null )
            {
                plugins.Add( wrapper );
            }
        }

        /// <summary>
        /// pluginPoco is passed by ref so that, when it is null, the caller gets back the new
        /// record with a fresh identifier.
        /// </summary>
        public void InitializePlugin(PluginWrapper wrapper, ref PluginPoco pluginPoco)
        {
            if ( pluginPoco == null )
            {
                pluginPoco = new PluginPoco( wrapper.Plugin.PluginName, Guid.NewGuid() );
            }

            //plugin
            var title = wrapper.Assembly.GetCustomAttribute<AssemblyTitleAttribute>();
            pluginPoco.Title = title != null ? title.Title : wrapper.Plugin.PluginName;
            var version = wrapper.Assembly.GetCustomAttribute<AssemblyVersionAttribute>();
            AssemblyName assemblyName = wrapper.Assembly.GetName();
            // When there is no AssemblyVersionAttribute, the version comes from the assembly name,
            // for example 1.2.0.0.
            pluginPoco.Version = version != null ? version.Version : assemblyName.Version.ToString();
            var publisher = wrapper.Assembly.GetCustomAttribute<AssemblyCompanyAttribute>();
            pluginPoco.Publisher = publisher != null ? publisher.Company : string.Empty;
            var description = wrapper.Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>();
            pluginPoco.Description = description != null ? description.Description : string.Empty;
            var copyright = wrapper.Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>();
            pluginPoco.Copyright = copyright != null ? copyright.Copyright : string.Empty;

            pluginPoco.Enabled = true;
            pluginPoco.Installed = true;

            // After this line GetPlugin can find the wrapper by the record's identifier.
            wrapper.Identifier = pluginPoco.PluginIdentifier;

            Logger.GetLogger( this ).Info( "A new plugin was add to the manager : {0}", wrapper.Plugin.PluginName );
        }

        public void MarkPluginUninstalled(PluginPoco pluginPoco)
        {
            // Compares the record with the identifiers that InitializePlugin gave the loaded
            // wrappers, so it should be called after those records were initialized.
            if ( !plugins.Select( x => x.Identifier ).Contains( pluginPoco.PluginIdentifier ) )
            {
                pluginPoco.Enabled = false;
                pluginPoco.Installed = false;
                Logger.GetLogger( this ).Debug( "Mark plugin {0} as uninstalled", pluginPoco.PluginName );
            }
        }

        public IManagerPlugin GetPlugin(Guid pluginIdentifier)
        {
            // Returns the first wrapper with that identifier, or null if there is none.
            return plugins.Where( x => x.Identifier == pluginIdentifier ).Select( x => x.Plugin ).FirstOrDefault();
        }

        public T GetPluginExtension<T>(Guid pluginIdentifier) where T : class, IManagerPluginExtension
        {
            var resultExtension = null as T;
            var plugin = GetPlugin( pluginIdentifier );
            if ( plugin != null )
            {
                var extensions = plugin.GetPluginExtensions();

                // The loop does not stop at a match, so when several extensions qualify the last
                // one is returned.
                foreach ( IManagerPluginExtension extension in extensions )
                {
                    // Matches on the simple name of T, case-sensitively, so T is expected to be an
                    // interface the extension implements.
                    if ( extension.GetType().GetInterface( typeof( T ).Name, false ) != null )
                    {
                        resultExtension = extension as T;
                    }
                }
            }

            return resultExtension;
        }

        public IEnumerable<PluginWrapper> GetPlugins()
        {
            return plugins;
        }

        public IList<CommandPoco> GetInventoryPluginsCommand(IList<PluginPoco> plugins)
        {
            var result = new List<CommandPoco>();
            // plugins here is the parameter of persisted records; GetPlugin still searches the
            // loaded wrappers.
            foreach ( PluginPoco pluginPoco in plugins )
            {
                IManagerPlugin plugin = GetPlugin( pluginPoco.PluginIdentifier );
                if ( plugin != null )
                {
                    try
                    {
                        var pluginCommands = plugin.GetCommandsToPlugWithInventory();
                        foreach ( PluginCommand command in pluginCommands )
                        {
                            // Each command is stamped with the identifier of its stored record
                            // before being wrapped.
                            command.PluginID = pluginPoco.PluginIdentifier;
                            var commandPoco = new CommandPoco
                            {
                                BinaryCommand = command,
                                CommandType = typeof( PluginCommand ).ToString()
                            };
                            result.Add( commandPoco );
                        }
                    }
                    catch ( NotImplementedException )
                    {
                        Logger.GetLogger( this ).Debug( "Plugin {0} doesn't implements GetCommandsToPlugWithInventory", plugin.PluginName );
                    }
                }
            }
            return result;
        }
    }
}
