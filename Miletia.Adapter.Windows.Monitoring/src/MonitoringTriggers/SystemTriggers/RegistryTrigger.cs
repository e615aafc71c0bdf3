/*
 * Watches one registry key or value named by ParamsTrigger and reports its current name or data to
 * the monitor engine. ExtractParams splits the parameter into hive, key path (backslashes doubled
 * for WQL) and last segment, and RegistryValueExist decides whether that segment is a value or a
 * subkey. From that and PropertyTrigger, a WMI RegistryKeyChangeEvent or RegistryValueChangeEvent
 * query is built, a watcher is started on it and the data is read once at once. Each WMI event,
 * and each later trigger execution, runs CheckRegistryData again, which parses the hive, path and
 * value back out of the watcher's own query string. The hive, keyPath and valueName fields are
 * shared state filled by ExtractParams.
 */
using System;
using System.Management;
using Microsoft.Win32;
using Miletia.Adapter.Common.MonitorEngine;
using Miletia.Common.Agent;
using Miletia.Common.Commands.WriteFilter;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.PulseEngine;

namespace Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.SystemTriggers
{
    public class RegistryTrigger : WatchTrigger
    {
        /// <summary>
        /// Set by ExtractParams during initialisation; the "sys.regexist" branch of
        /// CheckRegistryData reads these fields directly.
        /// </summary>
        private string hive = "";
        private string keyPath = "";
        private string valueName = "";
        /// <summary>
        /// Stays null until a query could be built; ExecuteConditionTrigger uses null to decide
        /// whether to retry initialisation.
        /// </summary>
        private ManagementEventWatcher watcher;

        public RegistryTrigger()
        {
        }

        public RegistryTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger,
            IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentService)
        {
            hive = "";
            keyPath = "";
            valueName = "";
            ParamsTrigger = conditionTrigger.ParamsTrigger;
            // Polls at the trigger's own frequency and unit; ticks go to the inherited
            // OnTriggerTick handler through the agent's pulse engine.
            poolEvent = new PoolEvent(CheckFrequency, FrequencyUnit);
            poolEvent.PollingTick += OnTriggerTick;
            this.agentService.AgentPulseEngine.Attach(poolEvent);
        }

        protected override string ParamsTrigger { get; set; }

        private PoolEvent poolEvent { get; set; }

        public override Type EventTriggerType
        {
            get { return typeof (WatchEvent); }
        }

        /// <summary>
        /// Builds and starts the watcher; if the registry target does not exist or its kind does
        /// not match PropertyTrigger, no watcher is made and the next execution tries again.
        /// </summary>
        private void InitializingRegistryWatching()
        {
            string query = null;

            try
            {
                // Must run before RegistryValueExist, which reads the fields it fills; a null
                // ParamsTrigger throws here and ends up in the catch below.
                ExtractParams(ParamsTrigger, out hive, out keyPath, out valueName);
                bool? isKey;
                if (RegistryValueExist(hive, keyPath, valueName, out isKey))
                {
                    switch (ConditionTrigger.PropertyTrigger)
                    {
                        // Example: "HKEY_LOCAL_MACHINE\SOFTWARE\Foo\Bar" gives hive
                        // HKEY_LOCAL_MACHINE, keyPath SOFTWARE\\Foo and valueName Bar; when Bar is
                        // a subkey the query watches KeyPath 'SOFTWARE\\Foo\\Bar', the subkey
                        // itself.
                        case "sys.reg.key":
                            if (isKey.HasValue && isKey.Value)
                            {
                                query =
                                    string.Format(
                                        "SELECT * FROM RegistryKeyChangeEvent WHERE Hive = '{0}' AND KeyPath = '{1}\\\\{2}'"
                                        , hive
                                        , keyPath
                                        , valueName);
                            }
                            break;

                        // Only when the last segment was found as a value; the key path and value
                        // name then go into separate WQL conditions.
                        case "sys.reg.value":
                            if (isKey.HasValue && !isKey.Value)
                            {
                                query =
                                    string.Format(
                                        "SELECT * FROM RegistryValueChangeEvent WHERE Hive = '{0}' AND KeyPath = '{1}' AND ValueName = '{2}'"
                                        , hive
                                        , keyPath
                                        , valueName);
                            }
                            break;
                    }

                    // Null here means PropertyTrigger matched neither case, or the target's kind
                    // (key or value) did not fit the property.
                    if (query != null)
                    {
                        SetWatcherFromRequest(query);
                        // Reports the present state right away instead of waiting for the first
                        // change event.
                        CheckRegistryData(watcher);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"An error occurred: " + ex.Message);
                Miletia.Common.Logging.Logger.GetLogger(this).Error(ex);
                // Callers get a plain Exception carrying only the message; the full exception has
                // been logged just before.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Works from the watcher's query string rather than the fields, so what is read always
        /// matches what is watched; a null watcher reports nothing.
        /// </summary>
        private void CheckRegistryData(ManagementEventWatcher managementEventWatcher)
        {
            if (managementEventWatcher != null)
            {
                MonitoringAlertResult conditionResult = null;
                string queryString = managementEventWatcher.Query.QueryString;
                string _valueName;
                RegistryKey key;
                switch (ConditionTrigger.PropertyTrigger)
                {
                    case "sys.reg.key":
                        key = ExtractFullKeyPath(queryString, out _valueName);
                        // ExtractFullKeyPath returns null when the hive name matches none of its
                        // four branches or the key no longer exists; nothing is reported then.
                        if (key != null)
                        {
                            // key.Name is the full path including the hive name, for example
                            // HKEY_LOCAL_MACHINE\SOFTWARE\Foo\Bar.
                            conditionResult = GetAlertResult(key.Name);
                            MonitorEngine.AddAlertResult(ConditionTrigger.Guid, conditionResult);
                        }
                        break;

                    case "sys.reg.value":
                        key = ExtractFullKeyPath(queryString, out _valueName);
                        // A key query has no ValueName clause, so _valueName comes back empty and
                        // nothing is read in this branch.
                        if (key != null && !string.IsNullOrEmpty(_valueName))
                        {
                            var result = key.GetValue(_valueName);
                            if (result != null)
                            {
                                var resultConvert = result.ToString();
                                conditionResult = GetAlertResult(resultConvert);
                                MonitorEngine.AddAlertResult(ConditionTrigger.Guid, conditionResult);
                            }
                            else
                            {
                                // The value has gone since the watch started, so the earlier
                                // result for this Guid is withdrawn rather than replaced.
                                MonitorEngine.RemoveAlertResult(ConditionTrigger.Guid);
                            }
                        }
                        break;

                    case "sys.regexist":
                        bool? isKey;
                        // Reports only true or false, re-checking the target held in the fields.
                        conditionResult = GetAlertResult(RegistryValueExist(hive, keyPath, valueName, out isKey));
                        MonitorEngine.AddAlertResult(ConditionTrigger.Guid, conditionResult);
                        break;
                }
            }
        }

        /// <summary>
        /// Replaces the watcher by one on the given WMI event query (the registry events are in
        /// root\default), whose events re-read the data.
        /// </summary>
        private void SetWatcherFromRequest(string query)
        {
            // Stops and disposes any previous watcher before the field is overwritten, so at most
            // one watcher raises events for this trigger.
            StopTrigger();
            watcher = new ManagementEventWatcher(new ManagementScope(@"root\default"), new EventQuery(query));
            watcher.EventArrived += watcher_Event;
            watcher.Start();
        }

        /// <summary>
        /// The sender is the watcher whose event arrived, so the re-read uses that watcher's query.
        /// </summary>
        private void watcher_Event(object sender, EventArgs e)
        {
            if (e.GetType() == typeof (EventArrivedEventArgs))
            {
                var obj = sender as ManagementEventWatcher;
                CheckRegistryData(obj);
            }
        }

        /// <summary>
        /// Each regex captures the text after its label up to the next quote; a failed match yields
        /// an empty group. Registry root keys' ToString gives names such as HKEY_LOCAL_MACHINE,
        /// which are compared with the captured hive. OpenSubKey returns null when the key does not
        /// exist.
        /// </summary>
        private RegistryKey ExtractFullKeyPath(string queryString, out string _valueName)
        {
            RegistryKey rk = null;
            var reg = new System.Text.RegularExpressions.Regex("Hive = '([^']*)");
            var matches = reg.Match(queryString);
            var _hive = matches.Groups[1].ToString();

            reg = new System.Text.RegularExpressions.Regex("KeyPath = '([^']*)");
            matches = reg.Match(queryString);
            var _keypath = matches.Groups[1].ToString();

            reg = new System.Text.RegularExpressions.Regex("ValueName = '([^']*)");
            matches = reg.Match(queryString);
            _valueName = matches.Groups[1].ToString();

            if (_hive == Microsoft.Win32.Registry.LocalMachine.ToString())
            {
                // The query holds doubled backslashes, for example SOFTWARE\\Foo\\Bar, which are
                // collapsed back to SOFTWARE\Foo\Bar for the registry call.
                rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_keypath.Replace("\\\\", "\\"));
            }
            else if (_hive == Microsoft.Win32.Registry.CurrentConfig.ToString())
            {
                rk = Microsoft.Win32.Registry.CurrentConfig.OpenSubKey(_keypath.Replace("\\\\", "\\"));
            }
            else if (_hive == Microsoft.Win32.Registry.CurrentUser.ToString())
            {
                rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_keypath.Replace("\\\\", "\\"));
            }
            else if (_hive == Microsoft.Win32.Registry.Users.ToString())
            {
                rk = Microsoft.Win32.Registry.Users.OpenSubKey(_keypath.Replace("\\\\", "\\"));
            }

            return rk;
        }

        /// <summary>
        /// Splits "hive\path\last" on backslashes. The hive is the first segment. The last segment
        /// becomes the value name only when the rest has two or more segments;
        /// "HKEY_LOCAL_MACHINE\SOFTWARE" keeps SOFTWARE as key path with an empty value name.
        /// </summary>
        public void ExtractParams(string _Params, out string _hive, out string _keypath, out string _valueName)
        {
            var pathArray = _Params.Split('\\');
            _hive = pathArray[0];

            _keypath = string.Empty;
            if (_Params.Length > _hive.Length)
            {
                _keypath = _Params.Substring(_hive.Length + 1);
            }

            var keypathArray = _keypath.Split('\\');
            _valueName = string.Empty;
            if (keypathArray.Length > 1)
            {
                if (keypathArray[keypathArray.Length - 1] != _keypath)
                {
                    _valueName = keypathArray[keypathArray.Length - 1];
                }
                // A trailing backslash, as in "SOFTWARE\Foo\", leaves the value name empty, but
                // one character is still cut, giving key path SOFTWARE\Foo.
                if (_valueName != _keypath)
                {
                    _keypath = _keypath.Substring(0, _keypath.Length - (_valueName.Length + 1));
                }
            }

            // Doubles every backslash so the path can sit inside a WQL string literal.
            _keypath = _keypath.Replace("\\", "\\\\");
        }

        /// <summary>
        /// Returns true and isKey false when the last segment is a value, or true and isKey true
        /// when it is a subkey. It returns false with isKey null when neither exists or the hive
        /// name is not one of the five listed. A value is tried before a subkey, so a value and a
        /// subkey with the same name count as a value.
        /// </summary>
        public bool RegistryValueExist(string _hive, string _keyPath, string _valueName, out bool? isKey)
        {
            var valueExist = false;
            isKey = null;
            RegistryKey selectedKey = null;
            switch (_hive)
            {
                case "HKEY_LOCAL_MACHINE":
                    selectedKey = Microsoft.Win32.Registry.LocalMachine;
                    break;
                case "HKEY_CLASSES_ROOT":
                    selectedKey = Microsoft.Win32.Registry.ClassesRoot;
                    break;
                case "HKEY_CURRENT_CONFIG":
                    selectedKey = Microsoft.Win32.Registry.CurrentConfig;
                    break;
                case "HKEY_CURRENT_USER":
                    selectedKey = Microsoft.Win32.Registry.CurrentUser;
                    break;
                case "HKEY_USERS":
                    selectedKey = Microsoft.Win32.Registry.Users;
                    break;
            }
            if (selectedKey != null)
            {
                var fullKeyPath = string.Format("{0}", _keyPath);
                // Opened read-only; a missing key gives null and the method returns false.
                var currentKey = selectedKey.OpenSubKey(fullKeyPath, false);
                if (currentKey != null)
                {
                    if (currentKey.GetValue(_valueName) != null)
                    {
                        valueExist = true;
                        isKey = false;
                    }
                    else
                    {
                        currentKey = currentKey.OpenSubKey(_valueName, false);
                        if (currentKey != null)
                        {
                            valueExist = true;
                            isKey = true;
                        }
                    }
                }
            }
            return valueExist;
        }

        /// <summary>
        /// The first call, or any call after initialisation found nothing, builds the watcher;
        /// later calls just re-read the data through the running watcher.
        /// </summary>
        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            if (watcher == null)
            {
                InitializingRegistryWatching();
            }
            else
            {
                CheckRegistryData(watcher);
            }
        }

        /// <summary>
        /// Stops and disposes the watcher but leaves the field set.
        /// </summary>
        public override void StopTrigger()
        {
            if (watcher != null)
            {
                watcher.Stop();
                watcher.Dispose();
            }
        }

        /// <summary>
        /// Runs the whole initialisation again, which replaces any existing watcher through
        /// SetWatcherFromRequest.
        /// </summary>
        public override void StartTrigger()
        {
            InitializingRegistryWatching();
        }

        /// <summary>
        /// Result is either the key name, the value data as a string, or the existence flag,
        /// depending on the branch that calls it.
        /// </summary>
        private MonitoringAlertResult GetAlertResult(object result)
        {
            return new MonitoringAlertResult
            {
                ConditionTriggerGuid = ConditionTrigger.Guid,
                ConditionProperty = ConditionTrigger.PropertyTrigger,
                Result = result,
                Values = new MonitoringAlertResultMap()
            };
        }
    }
}
