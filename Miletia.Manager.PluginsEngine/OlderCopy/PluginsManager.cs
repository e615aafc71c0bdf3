/*
 * Discovers plugins once per process: the lazily created singleton scans each subfolder of the
 * plugins folder, loads every DLL there into the current AppDomain and keeps one PluginWrapper per
 * folder that yields a plugin instance. Every loaded assembly is remembered so the AssemblyResolve
 * handler can return it when the runtime requests that full name, and assemblies referencing
 * FluentNHibernate are also collected for mappings. Callers pair each wrapper with a persisted
 * PluginPoco through InitializePlugin, which sets the wrapper's Identifier. The Guid lookups
 * (GetPlugin, GetPluginExtension, GetInventoryPluginsCommand) and MarkPluginUninstalled all
 * compare against those identifiers, so they rely on that pairing having run.
 */
namespace Miletia.PluginsEngine
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Reflection;

  using Miletia.Common.Commands.Plugin;
  using Miletia.Common.Logging;
  using Miletia.Common.Utils;
  using Miletia.Manager.Common.Domain.Config;
  using Miletia.Manager.Common.Domain.Tasks;
  using Miletia.Manager.Common.Domain.WebManager;
  using Miletia.Manager.Common.Utils;

  public class PluginsManager
  {
    private static PluginsManager instance;

    private static readonly object lockObject = new object();

    private readonly IList<Assembly> loadedAssemblies;

    private readonly IList<PluginWrapper> plugins;

    private readonly IList<Assembly> mappingsAssemblies;

    public static PluginsManager Instance
    {
      get
      {
        if (instance == null)
        {
          lock (lockObject)
          {
            // Checked again inside the lock so that two threads passing the outer check together
            // still create only one manager.
            if (instance == null)
            {
              instance = new PluginsManager();
            }
          }
        }

        return instance;
      }
    }

    /// <summary>
    /// The first read of Instance therefore does all the disk scanning and assembly loading.
    /// </summary>
    private PluginsManager()
    {
      this.loadedAssemblies = new List<Assembly>();
      this.mappingsAssemblies = new List<Assembly>();
      this.plugins = new List<PluginWrapper>();

      this.LoadPlugins();
    }

    /// <summary>
    /// Matches on the exact full name against assemblies loaded from plugin folders; returning null
    /// leaves the request unresolved.
    /// </summary>
    private Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
    {
      Assembly assembly = null;

      assembly = loadedAssemblies.FirstOrDefault(x => x.FullName == args.Name);

      return assembly;
    }

    /// <summary>
    /// Receives the plugins folder's parent and looks for a "Plugins" folder one level above it.
    /// For example, a plugins folder X\bin\Plugins passes X\bin, and X\Plugins is checked. The
    /// relative paths given to Utils.CreateJunction depend on the current directory, and any error
    /// is only logged.
    /// </summary>
    private void CreateJunction(DirectoryInfo binDirectory)
    {
      try
      {
        if (binDirectory != null && binDirectory.Parent != null)
        {
          var pluginDir = binDirectory.Parent.GetDirectories("Plugins");
          if (pluginDir.Length == 0)
          {
            Utils.CreateJunction(@"..\Plugins", "Plugins");
          }
        }
      }
      catch (Exception e)
      {
        Logger.GetLogger(this).Error(e);
      }
    }

    private void LoadPlugins()
    {
      // Subscribed before any load, so references between plugin assemblies can be resolved from
      // loadedAssemblies while loading proceeds.
      AppDomain.CurrentDomain.AssemblyResolve += this.OnResolveAssembly;

      // Resolved against the process's current directory, not the executable's location.
      string curDir = Directory.GetCurrentDirectory();
      string plugDir = Path.Combine(curDir, ManagerConfiguration.PluginsFolder);
      var directory = new DirectoryInfo(plugDir);

      if (!directory.Exists)
      {
        directory.Create();
      }
      if (directory.Exists)
      {
        this.CreateJunction(directory.Parent);
        // Each immediate subfolder is treated as one plugin, so DLLs placed directly in the
        // plugins folder are ignored.
        DirectoryInfo[] pluginDirectoryInfos = directory.GetDirectories();
        foreach (var directoryInfo in pluginDirectoryInfos)
        {
          this.LoadPlugin(directoryInfo);
        }
      }
    }

    public IList<Assembly> GetMappingsAssemblies()
    {
      return this.mappingsAssemblies;
    }

    /// <summary>
    /// Every DLL in the folder is tried separately, and a failing DLL is logged and skipped. If
    /// several DLLs contain a plugin type, the last one processed overwrites Plugin and Assembly.
    /// </summary>
    private void LoadPlugin(DirectoryInfo pluginDirectory)
    {
      var plugin = new PluginWrapper();

      Logger.GetLogger(this).Debug(
        "New plugin directory found : {0} - Load it !", 
        pluginDirectory.Name);

      var files = pluginDirectory.GetFiles("*.dll");
      foreach (FileInfo file in files)
      {
        try
        {
          var assemblyName = AssemblyName.GetAssemblyName(file.FullName);

          var assembly = AppDomain.CurrentDomain.Load(assemblyName);

          Logger.GetLogger(this).Debug("Assembly loaded : {0} ({1})", assembly, file.FullName);

          // Recorded before type inspection, so other plugins can resolve it even when it holds no
          // plugin type or fails below.
          this.loadedAssemblies.Add(assembly);

          var foundedTypes = assembly.GetExportedTypes();

          // Matches on the interface's simple name rather than its type identity, and the first
          // matching exported type wins.
          var pluginType =
            foundedTypes.FirstOrDefault(x => x.GetInterface(typeof(IManagerPlugin).Name, false) != null);

          if (pluginType != null)
          {
            // Throws if there is no public parameterless constructor, which skips this DLL. The
            // cast gives null if the matched interface is a different type with the same name.
            var pluginInterface = Activator.CreateInstance(pluginType) as IManagerPlugin;

            if (pluginInterface != null)
            {
              plugin.Plugin = pluginInterface;
              plugin.Assembly = assembly;

              Localization.pathToLocalizationFiles.Add(Path.Combine(pluginDirectory.FullName, "Localization"));
              Localization.Instance.AddPluginLocalization(Path.Combine(pluginDirectory.FullName, "Localization"));
            }
          }

          // Checked for every DLL, plugin or not, using a substring match on referenced assembly
          // names.
          var assemblyNames = assembly.GetReferencedAssemblies();
          if (assemblyNames.Any(y => y.Name.Contains("FluentNHibernate")))
          {
            this.mappingsAssemblies.Add(assembly);
          }
        }
        catch (Exception e)
        {
          Logger.GetLogger(this).Error(e);
        }
      }

      // A folder with no plugin type adds no wrapper, but its assemblies stay loaded and may still
      // count as mapping assemblies.
      if (plugin.Plugin != null)
      {
        plugins.Add(plugin);
      }
    }

    /// <summary>
    /// Passed by ref so that, when no record exists, the caller receives the newly created one with
    /// a fresh Guid. An existing record keeps its Guid, and the wrapper adopts it in either case.
    /// </summary>
    public void InitializePlugin(PluginWrapper wrapper, ref PluginPoco pluginPoco)
    {
      if (pluginPoco == null)
      {
        pluginPoco = new PluginPoco(wrapper.Plugin.PluginName, Guid.NewGuid());
      }

      var title = ManagerCommon.GetCustomAttribute<AssemblyTitleAttribute>(wrapper.Assembly, false);
      // Each field falls back to the plugin name, the assembly name's version or an empty string
      // when the attribute is absent.
      pluginPoco.Title = title != null ? title.Title : wrapper.Plugin.PluginName;

      var version = ManagerCommon.GetCustomAttribute<AssemblyVersionAttribute>(wrapper.Assembly, false);
      var assemblyName = wrapper.Assembly.GetName();
      pluginPoco.Version = version != null ? version.Version : assemblyName.Version.ToString();

      var company = ManagerCommon.GetCustomAttribute<AssemblyCompanyAttribute>(wrapper.Assembly, false);
      pluginPoco.Publisher = company != null ? company.Company : string.Empty;

      var description = ManagerCommon.GetCustomAttribute<AssemblyDescriptionAttribute>(wrapper.Assembly, false);
      pluginPoco.Description = description != null ? description.Description : string.Empty;

      var copyright = ManagerCommon.GetCustomAttribute<AssemblyCopyrightAttribute>(wrapper.Assembly, false);
      pluginPoco.Copyright = copyright != null ? copyright.Copyright : string.Empty;

      // Set to true even on an existing record that was previously disabled.
      pluginPoco.Enabled = true;
      pluginPoco.Installed = true;

      wrapper.Identifier = pluginPoco.PluginIdentifier;

      Logger.GetLogger(this).Info(
        "A new plugin was add to the manager : {0}", 
        wrapper.Plugin.PluginName);
    }

    /// <summary>
    /// Flags only records whose Guid matches no wrapper identifier; records that match are left
    /// unchanged.
    /// </summary>
    public void MarkPluginUninstalled(PluginPoco pluginPoco)
    {
      if (!plugins.Select(x => x.Identifier).Contains(pluginPoco.PluginIdentifier))
      {
        pluginPoco.Enabled = false;
        pluginPoco.Installed = false;
        Logger.GetLogger(this).Debug("Mark plugin {0} as uninstalled", pluginPoco.PluginName);
      }
    }

    public IManagerPlugin GetPlugin(Guid pluginIdentifier)
    {
      IManagerPlugin plugin = null;
      plugin =
        plugins.Where(x => x.Identifier == pluginIdentifier)
          .Select(x => x.Plugin)
          .FirstOrDefault();

      return plugin;
    }

    /// <summary>
    /// Matches extensions by the simple name of interface T. The loop does not stop early, so the
    /// last match is returned. The result is null if the plugin is unknown, nothing matches, or the
    /// cast to T fails.
    /// </summary>
    public T GetPluginExtension<T>(Guid pluginIdentifier) where T : class, IManagerPluginExtension
    {
      T extension = default(T);

      var plugin = this.GetPlugin(pluginIdentifier);

      if (plugin != null)
      {
        var pluginExtensions = plugin.GetPluginExtensions();

        foreach (IManagerPluginExtension pluginExtension in pluginExtensions)
        {
          var pluginExtensionType = pluginExtension.GetType();
          var interfaceType = pluginExtensionType.GetInterface(typeof(T).Name, false);

          if (interfaceType != null)
          {
            extension = pluginExtension as T;
          }
        }
      }

      return extension;
    }

    /// <summary>
    /// Returns the live internal list rather than a copy, as GetMappingsAssemblies does.
    /// </summary>
    public IEnumerable<PluginWrapper> GetPlugins()
    {
      return plugins;
    }

    /// <summary>
    /// Gets the inventory plugins command.
    /// </summary>
    /// <param name="plugins">The plugins.</param>
    public IList<CommandPoco> GetInventoryPluginsCommand(IList<PluginPoco> plugins)
    {
      var commands = new List<CommandPoco>();

      foreach (var pluginPoco in plugins)
      {
        // Records whose Guid matches no loaded plugin are skipped.
        var plugin = GetPlugin(pluginPoco.PluginIdentifier);

        if (plugin != null)
        {
          try
          {
            foreach (var command in plugin.GetCommandsToPlugWithInventory())
            {
              // Overwrites PluginID on the command objects the plugin returned, tying each one to
              // this record's Guid.
              command.PluginID = pluginPoco.PluginIdentifier;

              var commandPoco = new CommandPoco()
                {
                  BinaryCommand = command,
                  CommandType = typeof(PluginCommand).ToString()
                };

              commands.Add(commandPoco);
            }
          }
          catch (NotImplementedException)
          {
            Logger.GetLogger(this).Debug(
              "Plugin {0} doesn't implements GetCommandsToPlugWithInventory", plugin.PluginName);
          }
        }
      }

      return commands;
    }
  }
}
