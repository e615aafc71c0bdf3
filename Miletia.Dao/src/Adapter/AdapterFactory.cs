/*
 * At first use of the class, it finds each concrete IManagerAdapter type in this assembly that has
 * a public parameterless constructor and a non-null MinVersion. It keeps one instance of each as a
 * prototype and sorts them ascending by MinVersion. Public calls pick a prototype and return a new
 * instance of its type, built with the given DaoTransaction. For an agent, the pick is the adapter
 * with the highest MinVersion not above the agent's version, falling back to the newest adapter.
 * Each adapter type therefore needs both a parameterless constructor and one that takes the
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Adapter
{
  public static class AdapterFactory
  {
    private static readonly Miletia.Common.Logging.ILogger _logger = Logger.GetLogger(typeof(AdapterFactory), "Inventory");

    /// <summary>
    /// The static initializer runs once, so discovery happens on first access. If no adapter
    /// qualifies, the list is empty and Last() throws InvalidOperationException.
    /// </summary>
    private static readonly IList<IManagerAdapter> adapters = LoadAdaptersFromAssembly();

    private static IList<IManagerAdapter> LoadAdaptersFromAssembly()
    {
      IList<IManagerAdapter> adapters = new List<IManagerAdapter>();

      var types = Assembly.GetAssembly(typeof(AdapterFactory)).GetTypes();

      foreach (var type in types)
      {
        // Interfaces and abstract classes are excluded. A type whose construction fails is logged
        // and skipped rather than stopping discovery.
        if (typeof(IManagerAdapter).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
        {
          try
          {
            var ctor = type.GetConstructor(Type.EmptyTypes);

            if (ctor == null) continue;

            var adapter = ctor.Invoke(new object[] { }) as IManagerAdapter;

            if (adapter != null && adapter.MinVersion != null)
              adapters.Add(adapter);
          }
          catch (Exception ex)
          {
            _logger.Warn("Unable to create manager adapter from type " + type.FullName, ex);
          }
        }
      }

      // The ascending order makes Last() the newest adapter, which the other methods use as the
      // default and the fallback.
      adapters = adapters.OrderBy(x => x.MinVersion).ToList();

      foreach (var adapter in adapters)
      {
        _logger.Info(string.Format("Register manager adapter for agents version {0}+", adapter.MinVersion));
      }

      return adapters;
    }

    public static IManagerAdapter GetManagerAdapter(DaoTransaction transaction)
    {
      // Ignores any agent and always builds the newest adapter.
      return GetManagerAdapter(adapters.Last(), transaction);
    }

    public static IManagerAdapter GetManagerAdapter(AgentInfo agent, DaoTransaction transaction)
    {
      // The Version constructor throws on a null or malformed string such as "abc". It needs two
      // to four numeric parts, e.g. "2.5.1".
      return GetManagerAdapter(new Version(agent.DeviceAgentVersion), transaction);
    }

    public static IManagerAdapter GetManagerAdapter(AgentPoco agent, DaoTransaction transaction)
    {
      return GetManagerAdapter(new Version(agent.DeviceAgentVersion), transaction);
    }

    private static IManagerAdapter GetManagerAdapter(Version agentVersion, DaoTransaction transaction)
    {
      IManagerAdapter retVal = null;
      Version currentMax = new Version(0, 0, 0, 0);
      foreach (var adapter in adapters)
      {
        // Example: with adapters 1.0, 2.0 and 3.0 and agent 2.5, 1.0 and then 2.0 qualify, and 3.0
        // is too new, so 2.0 wins. Because of <=, a tie on MinVersion goes to the later adapter in
        // the list.
        if (agentVersion >= adapter.MinVersion && currentMax <= adapter.MinVersion)
        {
          retVal = adapter;
          currentMax = adapter.MinVersion;
        }
      }

      // An agent older than every MinVersion, e.g. 0.9 when adapters start at 1.0, gets the newest
      // adapter.
      if (retVal == null)
      {
        retVal = adapters.Last();
      }

      retVal = GetManagerAdapter(retVal, transaction);

      return retVal;
    }

    private static IManagerAdapter GetManagerAdapter(IManagerAdapter adapter, DaoTransaction transaction)
    {
      // The adapter's type must have a constructor that accepts the transaction; otherwise
      // Activator throws MissingMethodException.
      return Activator.CreateInstance(adapter.GetType(), transaction) as IManagerAdapter;
    }

    public static IManagerAdapter GetLastAdapter(DaoTransaction transaction)
    {
      // Since the list is already sorted ascending, this picks the same adapter as
      // adapters.Last().
      var adapter = adapters.OrderByDescending(x => x.MinVersion).FirstOrDefault();
      return GetManagerAdapter(adapter, transaction);
    }
  }
}
