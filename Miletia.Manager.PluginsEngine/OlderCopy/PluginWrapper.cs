/*
 * Holds one loaded plugin: its instance, the assembly it came from, and the Guid that
 * PluginsManager.InitializePlugin copies in. MappingsAssemblies starts as an empty list.
 */
namespace Miletia.PluginsEngine
{
  using System;
  using System.Collections.Generic;
  using System.Reflection;

  public class PluginWrapper
  {
    public IManagerPlugin Plugin { get; set; }

    public Guid Identifier { get; set; }

    public Assembly Assembly { get; set; }

    public IList<Assembly> MappingsAssemblies { get; set; }

    public PluginWrapper()
    {
      this.MappingsAssemblies = new List<Assembly>();
    }
  }
}
