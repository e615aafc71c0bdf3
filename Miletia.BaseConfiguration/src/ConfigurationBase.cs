namespace Miletia.BaseConfiguration
{
    using System;
    using System.Collections.Generic;
    using Common.Logging;
    using Dao.Repository.WebManager;

    /// <summary>
    /// Base class
    /// </summary>
    public abstract class ConfigurationBase
    {
        /// <summary>
        /// Gets the default configuration.
        /// </summary>
        protected abstract IDictionary<string, object> DefaultConfiguration { get; }
        /// <summary>
        /// Gets or sets the application manager.
        /// </summary>
        /// <value>The application manager.</value>
        protected IApplicationManager ApplicationManager { get; private set; }

        /// <summary>
        /// COnstructor
        /// </summary>
        /// <param name="applicationManager">Instance of the main module of the application</param>
        protected ConfigurationBase(IApplicationManager applicationManager)
        {
            // No null check is made here; a null manager fails at the first CheckConfiguration
            // call.
            ApplicationManager = applicationManager;
        }

        /// <summary>
        /// Checks if config is available
        /// </summary>
        /// <returns>Whether the configuration has been updated</returns>
        public bool CheckConfiguration()
        {
            Logger.GetLogger(this).Info("Begin to check {0} configuration", GetType().Name);

            var hasAnyChanges = false;
            // Only missing keys are written, so a non-blank stored value is never overwritten. The
            // method returns true as soon as any default was applied.
            foreach (var key in DefaultConfiguration.Keys)
            {
                var defaultValue = DefaultConfiguration[key];
                if (NeedSaveDefaultValue(key, defaultValue))
                {
                    // Masks any key containing "PASSWORD", ignoring case, such as
                    // MAIL.SMTP.PASSWORD, MQTT.PASSWORD and METRICS.SMTP_PASSWORD.
                    var loggedValue = key.IndexOf("PASSWORD", StringComparison.OrdinalIgnoreCase) >= 0 ? "******" : defaultValue;
                    Logger.GetLogger(this).Info("Apply the default value for the setting '{0}' : {1}", key, loggedValue);
                    ApplicationManager.SetConfig(key, defaultValue);
                    hasAnyChanges = true;
                }
            }

            Logger.GetLogger(this).Info("Configuration checked : {0}", hasAnyChanges ? "the configuration needs to be saved" : "the configuration is up to date");
            return hasAnyChanges;
        }

        /// <summary>
        /// Get the database value of a key.
        /// Works only for manager's config value. In case of problem  return null.
        /// </summary>
        /// <param name="key">The key of config</param>
        /// <returns>The value of config key</returns>
        public static string GetConfig(string key)
        {
            return DaoManagerConfiguration.GetConfig(key);
        }

        /// <summary>
        /// Set the database value of a key.
        /// Works only for manager's config value.
        /// </summary> 
        /// <param name="key">The key of config</param>
        /// <param name="value">The value of config key</param>
        public static void SetConfig(string key, string value)
        {
            DaoManagerConfiguration.SetConfig(key, value);
        }

        /// <summary>
        /// Get the database value of a key with the type T.
        /// Works only for manager's config value. Throws when the key has no value in the database.
        /// </summary>
        /// <typeparam name="T">The config type expected</typeparam> 
        /// <param name="key">The key of config</param>
        /// <returns>The value of config key</returns>
        public static T GetConfig<T>(string key)
        {
            // Convert.ChangeType uses the current culture for numbers. An unparsable string throws
            // FormatException. Enum or nullable T throws InvalidCastException, because ChangeType
            // does not convert strings to them.
            T result;
            var value = GetConfig(key);
            if (value != null)
                result = (T)Convert.ChangeType(value, typeof(T));
            else
                throw new Exception("Value not found in database.");

            return result;
        }

        /// <summary>
        /// Gets a value indicating whether the default value is still required to be saved into the database.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns></returns>
        protected bool NeedSaveDefaultValue(string key, object defaultValue)
        {
            // A non-blank string default is saved when the stored value is null or blank. An empty
            // string default is saved only when the stored value is null. A whitespace-only string
            // default is never saved. A non-string default is saved when the stored value is null
            // or blank. A null default is never saved.
            var result = false;
            var value = ApplicationManager.GetConfig(key);
            if (defaultValue is string)
            {
                if (!string.IsNullOrWhiteSpace(defaultValue as string) && string.IsNullOrWhiteSpace(value))
                {
                    result = true;
                }
                else if (defaultValue as string == string.Empty && value == null)
                {
                    result = true;
                }
            }
            else if (defaultValue != null && string.IsNullOrWhiteSpace(value))
            {
                result = true;
            }

            return result;
        }
    }
}
