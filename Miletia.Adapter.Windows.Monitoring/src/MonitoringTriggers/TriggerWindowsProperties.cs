/*
 * Maps the Windows monitoring property names to the trigger types that evaluate them, and holds
 * those names as string constants grouped by area: write filter, performance, registry and event
 * log. The constructor calls the inherited Add once per name, so a rule condition whose property
 * is "sys.reg.key" is paired with RegistryTrigger. Triggers compare
 * ConditionTrigger.PropertyTrigger against these constants by plain string equality, so each
 * constant's text must match the rule data exactly.
 */
using Miletia.Adapter.Common.Monitoring.Triggers;
using Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.PerformanceTriggers;
using Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.SystemTriggers;
using Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.WriteFilterTriggers;

namespace Miletia.Adapter.Windows.Monitoring.MonitoringTriggers
{
    public class TriggerWindowsProperties : TriggerProperties
    {
        public TriggerWindowsProperties()
        {
            this.Add(WriteFilter.CacheSize.Current, typeof(CacheSizeTrigger));
            this.Add(WriteFilter.Enabled.WFEnabled, typeof(FilterEnabledTrigger));

            this.Add(WindowsPerformance.Filter, typeof(PerfFilterTrigger));

            // RegKey and RegValue share RegistryTrigger. RegExist below goes to the separate
            // RegTrigger type, so those two registry names and the existence check are evaluated
            // by different classes.
            this.Add(WindowsSystem.Registry.RegKey, typeof(RegistryTrigger));
            this.Add(WindowsSystem.Registry.RegValue, typeof(RegistryTrigger));

            this.Add(WindowsSystem.Registry.RegExist, typeof(RegTrigger));

            this.Add(WindowsSystem.WinLogEvent.LogEvent, typeof(WinLogEventTrigger));

            // Gen.Result is defined in the base System class, so the same mapping covers the
            // inherited property name.
            this.Add(WindowsSystem.Gen.Result, typeof(ShellTrigger));
        }

        public class WriteFilter
        {
            public WriteFilter()
            {
            }
            public class CacheSize
            {
                public const string Current = "writefilter.cachesize.current";

                public CacheSize()
                {
                }
            }

            public class Enabled
            {
                public const string WFEnabled = "writefilter.enabled";

                public Enabled()
                {
                }
            }
        }
        /// <summary>
        /// Deriving from the base Performance and System groups lets these Windows groups expose
        /// the base constants alongside the ones added here.
        /// </summary>
        public class WindowsPerformance : TriggerProperties.Performance
        {
            public const string Filter = "perffilter";

            public WindowsPerformance()
            {
            }
        }

        public class WindowsSystem : TriggerProperties.System
        {
            public WindowsSystem()
            {
            }

            public class Registry
            {
                public const string RegKey = "sys.reg.key";
                public const string RegValue = "sys.reg.value";
                public const string RegExist = "sys.regexist";

                public Registry()
                {
                }
            }

            public class WinLogEvent
            {
                public const string LogEvent = "sys.log.event";

                public WinLogEvent()
                {
                }
            }
        }
    }
}
