/*
 * Keeps configuration key/value pairs in a process-wide dictionary shared by every instance and
 * guarded by one static lock, and writes them to the ManagerConfiguration table. The static
 * GetConfig overloads read only that dictionary and parse its strings into typed values, falling
 * back to caller-supplied defaults. Instance methods move data between the database and the
 * dictionary. LoadOrReloadConfiguration fills the dictionary from the table, and SaveConfiguration
 * or SaveCurrentConfiguration write it back. Until a constructor or SetConfig has created the
 * dictionary, the static readers run into a null reference. The inherited Get, SaveOrUpdate and
 * Delete throw, so callers are pushed to the cache-aware paths, while this class itself calls the
 * base implementations.
 */
using NHibernate.Criterion;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using Miletia.Web.Server.Administration;

namespace Miletia.Dao.Repository.WebManager
{
  public class DaoManagerConfiguration : DaoCommon<ManagerConfiguration, string>
  {
    private readonly ILogger _logger;
    static readonly object objectLocker = new object();

    private static Dictionary<string, string> CurrentConfiguration { get; set; }

    /// <summary>
    /// Falls back to the "external_address" setting when there is no server administration object
    /// or it reports a blank DNS name.
    /// </summary>
    public static string GetDns()
    {
      var server = ServerAdministration.GetServerAdministration();
      string dnsName = server?.GetDns();
      if (string.IsNullOrWhiteSpace(dnsName))
        dnsName = GetConfig("external_address");

      return dnsName;
    }

    public static string GetBaseUrl()
    {
      string serverAddress = null;
      int serverSSLPort;

      var server = ServerAdministration.GetServerAdministration();
      if (server != null)
      {
        serverAddress = server.GetDns();
        serverSSLPort = server.GetPortSSL(443);
      }
      else
        serverSSLPort = 443;

      if (string.IsNullOrWhiteSpace(serverAddress))
        serverAddress = GetConfig("external_address");

      return string.Format("https://{0}:{1}", serverAddress, serverSSLPort);
    }

    /// <summary>
    /// Returns null when the key is absent. A stored value equal to the dictionary's key-not-found
    /// message is returned as an empty string. Any exception is caught and its message becomes the
    /// return value, for example when the dictionary has not been created yet or the key is null.
    /// </summary>
    public static string GetConfig(string key)
    {
      string configValue = null;
      try
      {
        lock (objectLocker)
        {
          if (CurrentConfiguration.ContainsKey(key))
          {
            configValue = string.Empty;
            if (CurrentConfiguration[key] != "The given key was not present in the dictionary.")
              configValue = CurrentConfiguration[key];
          }
        }
      }
      catch (Exception ex)
      {
        configValue = ex.Message;
      }
      return configValue;
    }

    /// <summary>
    /// Returns true whenever the plain lookup gave a non-null string, which includes an exception
    /// message. The default function is only called when the lookup gave null, so it always
    /// receives null.
    /// </summary>
    public static bool GetConfig(string key, out string value, Func<string, string> @default = null)
    {
      value = GetConfig(key);
      var result = value != null;
      if(!result)
      {
        value = @default?.Invoke(value);
      }
      return result;
    }

    public static bool GetConfig(string key, out bool value, bool @default = false)
    {
      var result = bool.TryParse(GetConfig(key), out value);
      if (result == false)
        value = @default;
      return result;
    }

    /// <summary>
    /// A failed int.TryParse leaves value at 0, so the default function receives 0. Without a
    /// default function the result is 0.
    /// </summary>
    public static bool GetConfig(string key, out int value, Func<int, int> @default = null)
    {
      var result = int.TryParse(GetConfig(key), out value);
      if (result == false)
      {
        value = @default?.Invoke(value) ?? 0;
      }
      return result;
    }



    /// <summary>
    /// Enum names are matched ignoring case, so "debug" parses into a member named Debug. Other
    /// types go through Convert.ChangeType, so "42" with T as int gives 42 and true. On any failure
    /// the default function receives default(T).
    /// </summary>
    public static bool GetConfig<T>(string key, out T value, Func<T, T> @default = null)
    {
      var result = false;

      var rawValue = GetConfig(key);
      try
      {
        var type = typeof(T);
        if (type.IsEnum)
        {
          value = (T)Enum.Parse(type, rawValue, true);
        }
        else
        {
          value = (T)Convert.ChangeType(rawValue, typeof(T));
        }
        result = true;
      }
      catch
      {
        value = default(T);
      }
      if(!result)
      {
        value = (@default == null) ? default(T) : @default(value);
      }
      return result;
    }

    /// <summary>
    /// Parsing uses the invariant culture. With no format given, "00:05:00" gives five minutes.
    /// With a format, the text must match it exactly.
    /// </summary>
    public static bool GetConfig(string key, out TimeSpan value, Func<TimeSpan, TimeSpan> @default = null, string format = null)
    {
      var rawValue = GetConfig(key);

      var result = format == null
                  ? TimeSpan.TryParse(rawValue, CultureInfo.InvariantCulture, out value)
                  : TimeSpan.TryParseExact(rawValue, format, CultureInfo.InvariantCulture, out value);

      if (result == false)
      {
        value = @default == null ? default(TimeSpan) : @default(value);
      }

      return result;
    }

    /// <summary>
    /// Without a formatter the stored value is ignored and default(T) is returned.
    /// </summary>
    public static T GetConfig<T>(string key, Func<string, T> formatter = null)
    {
      var value = GetConfig(key);
      return (formatter == null) ? default(T) : formatter(value);
    }

    /// <summary>
    /// Unlike the plain lookup, this returns the stored string unchanged and hands any exception
    /// back through innerException instead of returning its message.
    /// </summary>
    public static string GetConfig(string key, out Exception innerException)
    {
      string configValue = null;
      innerException = null;

      try
      {
        lock (objectLocker)
        {
          if (CurrentConfiguration.ContainsKey(key))
            configValue = CurrentConfiguration[key];
        }
      }
      catch (Exception ex)
      {
        innerException = ex;
      }
      return configValue;
    }

    /// <summary>
    /// String interpolation formats culture-sensitive values such as numbers and dates with the
    /// current culture.
    /// </summary>
    public static void SetConfig<T>(string key, T value)
    {
      SetConfig(key, $"{value}");
    }


    /// <summary>
    /// Changes only the in-memory dictionary; nothing reaches the database.
    /// </summary>
    public static void SetConfig(string key, string value)
    {
      lock (objectLocker)
      {
        if (CurrentConfiguration == null)
          CurrentConfiguration = new Dictionary<string, string>();

        if (!CurrentConfiguration.ContainsKey(key))
          CurrentConfiguration.Add(key, value);
        else
          CurrentConfiguration[key] = value;
      }
    }

    /// <summary>
    /// SaveConfiguration takes objectLocker again through SetConfig; this works because C# locks
    /// are re-entrant on the same thread. The lock is held during the database write, so other
    /// cache readers wait for it.
    /// </summary>
    public static void SaveConfig<T>(string key, T value)
    {
      lock (objectLocker)
      {
        using (var servicesFactory = DaoContext.Create())
        {
          var managerConfigurationService = servicesFactory.CreateManagerConfiguration();
          managerConfigurationService.SaveConfiguration<T>(key, value);
        }
      }
    }

    /// <summary>
    /// Every instance shares the one static dictionary; only the first construction creates it.
    /// </summary>
    public DaoManagerConfiguration(DaoTransaction transaction) : base(transaction)
    {
      _logger = Logger.GetLogger(this, null);
      lock (objectLocker)
      {
        if (CurrentConfiguration == null)
          CurrentConfiguration = new Dictionary<string, string>();
      }
    }



    /// <summary>
    /// The finally block runs after the assignment in the return statement, so a missing row and a
    /// failed query both log the same debug message.
    /// </summary>
    public string RetrieveConfig(string configurationKey)
    {
      string value = null;
      try
      {
        var configurationObj = this.Retrieve(configurationKey);
        return value = configurationObj?.Value;
      }
      finally
      {
        if (value == null)
        {
          _logger.Debug("The value of the configuration key '" + configurationKey + "' was not found");
        }
      }      
    }

    /// <summary>
    /// Calls session.Get directly, which avoids this class's overridden Get that throws. Unlike
    /// Retrieve, it has no try/catch.
    /// </summary>
    public virtual string RetrieveConfigStrict(string configurationKey)
    {
      return this.session.Get<ManagerConfiguration>(configurationKey)?.Value;
    }
    
    /// <summary>
    /// The row is written now, but the dictionary changes only if the transaction commits. Each
    /// handler removes both handlers, so a transaction never keeps stale subscriptions whatever its
    /// outcome.
    /// </summary>
    public virtual void SaveConfigurationOnCommit(string key, string value)
    {
      var currentValue = this.session.Get<ManagerConfiguration>(key);
      if((currentValue) == null)
      {
        currentValue = new ManagerConfiguration { Key = key, Value = value };
        base.Save(currentValue);
      }
      else
      {
          currentValue.Value = value;
          base.Update(currentValue);
      }

      // Both variables are declared as null before being assigned, so that each lambda can refer
      // to the other.
      DaoCommitHandler committed = null;
      DaoRollbackHandler rolledBack = null;
      committed = () => {
        this.transaction.TransactionCommitted -= committed;
        this.transaction.TransactionRollbacked -= rolledBack;
        SetConfig(key, value);
      };
      rolledBack = () => {
        this.transaction.TransactionCommitted -= committed;
        this.transaction.TransactionRollbacked -= rolledBack;
      };

      this.transaction.TransactionCommitted += committed;
      this.transaction.TransactionRollbacked += rolledBack;
    }

    public virtual T RetrieveConfig<T>(string configurationKey)
    {
      return this.RetrieveConfig<T>(configurationKey, null);
    }

    /// <summary>
    /// A missing, blank or unparsable value is replaced by the default, and that default is saved
    /// to the database and the cache. A read can therefore cause a write.
    /// </summary>
    public virtual T RetrieveConfig<T>(string configurationKey, Func<T> @default)
    {
      var rawValue = this.RetrieveConfig(configurationKey);
      
      if (!string.IsNullOrWhiteSpace(rawValue) && this.ParseConfig<T>(rawValue, out var parsedValue) && parsedValue is T value)
      {
        _logger.Debug($"Retrieved configuration key '{configurationKey}' value: {value}");
      }
      else
      {
        value = (@default != null) ? @default() : default(T);
        _logger.Debug($"Save default configuration key '{configurationKey}' value: {value}");
        this.SaveConfiguration<T>(configurationKey, value);
      }
      return value;
    }

    /// <summary>
    /// The result depends only on whether the parsed object is really a T, so a TryCast that leaves
    /// value null counts as a failure.
    /// </summary>
    private bool ParseConfig<T>(string config, out object value)
    {
      value = null;
      var type = typeof(T);
      if (type == typeof(Guid))
      {
        if (!Guid.TryParse(config, out var guid))
          return false;
        value = guid;
      }
      else
      {
        //if the return value is not set then the parsing method returned false
        ManagerCommon.TryCast(type, config, out value, null);
      }
      return value is T;
    }

    /// <summary>
    /// Rows are only added or overwritten, so keys deleted from the table stay in the dictionary.
    /// Evict detaches each entity so that later edits to the dictionary are not tracked by the
    /// session. The query runs before the lock is taken.
    /// </summary>
    public void LoadOrReloadConfiguration()
    {
      IList<ManagerConfiguration> lstConfigs = GetAll();
      lock (objectLocker)
      {
        foreach (var c in lstConfigs)
        {
          if (!CurrentConfiguration.ContainsKey(c.Key))
            CurrentConfiguration.Add(c.Key, c.Value);
          else
            CurrentConfiguration[c.Key] = c.Value;
          session.Evict(c);
        }
      }     
    }

    /// <summary>
    /// DateTime values are serialized to JSON with an RFC 3339 converter; every other type uses
    /// string interpolation. base.Get is used because this class's Get override throws.
    /// </summary>
    public void SaveConfiguration<T>(string key, T config)
    {
      string value = null;

      if (typeof(T) == typeof(DateTime))
        value = JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.None, new Miletia.Common.JsonConverters.Rfc3339DateTimeConverter());
      else
        value = $"{config}";

      var configuration = base.Get(key);
      if (configuration != null)
      {
        configuration.Value = value;
        base.Update(configuration);

        _logger.Debug(string.Format("Configuration [{0}] updated", configuration));
      }
      else
      {
        configuration = new ManagerConfiguration { Key = key, Value = value };
        base.Save(configuration);

        _logger.Debug(string.Format("Configuration [{0}] saved", configuration));
      }


      // The cache is updated before commit, under objectLocker.
      SetConfig(key, configuration.Value);
    }

    /// <summary>
    /// Rows missing from the table are inserted and rows with a different value are updated. Rows
    /// whose keys are not in the dictionary are left alone. A failure on one key is logged and the
    /// loop moves on to the next key.
    /// </summary>
    public void SaveCurrentConfiguration()
    {
      lock (objectLocker)
      {
      if (CurrentConfiguration != null && CurrentConfiguration.Keys.Count > 0)
      {
        IList<ManagerConfiguration> lstSrvConfig = GetAll();
        foreach (string key in CurrentConfiguration.Keys)
        {
          try
          {
            ManagerConfiguration sc = lstSrvConfig.SingleOrDefault(x => x.Key == key);
            if (sc == null)
            {
              sc = new ManagerConfiguration() { Key=key};
               sc.Value= CurrentConfiguration[key];              
              base.Save(sc);
              Logger.GetLogger().Debug("Saved configuration : " + key);
            }
            else if (sc.Value != CurrentConfiguration[key])
            {
              sc.Value = CurrentConfiguration[key];
              base.Update(sc);
              Logger.GetLogger().Debug("Updated configuration : " + key);
            }
          }
          catch (Exception ex)
          {
            Logger.GetLogger(this).Error("Unable to save the configuration for key : " + key, ex);
          }
        }
      }
      }
    }

    /// <summary>
    /// Query errors are logged and turned into null, so callers cannot tell a failed query from a
    /// missing key.
    /// </summary>
    private ManagerConfiguration Retrieve(string configurationKey)
    {
      try
      {
        _logger.Debug("Retrieve the value of the configuration " + configurationKey + " from database");
        ManagerConfiguration configAlias = null;
        return QueryUtils.CreateCriteria<ManagerConfiguration>(this.session, () => configAlias)
          .Add(Restrictions.Eq(Projections.Property(() => configAlias.Key), configurationKey))
          .UniqueResult<ManagerConfiguration>();
      }
      catch (Exception ex)
      {
        _logger.Error("Unable to retrieve the value of the configuration '" + configurationKey + "'", ex);
        return null;
      }
    }

    #region EXCEPTION

    /// <summary>
    /// The entity is not returned. The exception points callers to the cached dictionary.
    /// </summary>
    public override ManagerConfiguration Get(string configurationKey)
    {
      throw new NotSupportedException("Use DaoManagerConfiguration.CurrentConfiguration[\"" + configurationKey + "\"] instead !");
    }

    public override void SaveOrUpdate(Miletia.Manager.Common.Domain.WebManager.ManagerConfiguration entity)
    {
      throw new NotSupportedException("Use SaveCurrentConfiguration() instead !");
    }

    public override bool Delete(Miletia.Manager.Common.Domain.WebManager.ManagerConfiguration entity)
    {
      throw new NotImplementedException("Use DaoManagerConfiguration.CurrentConfiguration.Remove(key); and after SaveCurrentConfiguration() !");

    }
    #endregion
  }
}
