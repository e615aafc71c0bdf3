/*
 * Maps each trigger property key to the trigger class that handles it, as a dictionary filled in
 * the constructor of this abstract type. The keys are string constants grouped in nested classes
 * by area: file, performance, plugin and system. Derived classes get the full table when they are
 * built. Several keys may share one class, such as the four file keys that all map to FileTrigger.
 */
using System.Collections.Generic;

namespace Miletia.Adapter.Common.Monitoring.Triggers
{
    public abstract class TriggerProperties : Dictionary<string, System.Type>
    {
        protected TriggerProperties()
        {
            // Dictionary.Add throws ArgumentException on a repeated key, so each key can be
            // registered only once, here or in a derived class.
            Add(File.Create, typeof(FileTriggers.FileTrigger));
            Add(File.Size, typeof(FileTriggers.FileTrigger));
            Add(File.Name, typeof(FileTriggers.FileTrigger));
            Add(File.Exist, typeof(FileTriggers.FileTrigger));

            // The five performance keys map to the PerformanceTriggers classes in this namespace.
            Add(Performance.Apps, typeof(PerformanceTriggers.PerfAppsTrigger));
            Add(Performance.Cpu, typeof(PerformanceTriggers.PerfCPUTrigger));
            Add(Performance.Ram, typeof(PerformanceTriggers.PerfRamTrigger));
            Add(Performance.Service, typeof(PerformanceTriggers.PerfServiceTrigger));
            Add(Performance.Temperature, typeof(PerformanceTriggers.PerfTempTrigger));

            Add(System.DiskDrive.Health, typeof(SystemTriggers.DiskDriveTrigger));
            Add(System.Partition.FreeSpace, typeof(SystemTriggers.PartitionTrigger));
            Add(System.Service.Started, typeof(SystemTriggers.ServiceTrigger));
            Add(System.Process.ProcessRunning, typeof(SystemTriggers.ProcessTrigger));
            Add(System.Gen.Code, typeof(SystemTriggers.ShellTrigger));
            Add(System.Temperature, typeof(SystemTriggers.TemperatureTrigger));

            // Plugin.PerfTrigger, Plugin.WatchTrigger and System.Gen.Result are declared below but
            // get no entry in this table.
            Add(Plugin.Trigger, typeof(PluginTriggers.PluginTrigger));
            Add(System.DeviceSecurity, typeof(SystemTriggers.DeviceSecurityTrigger));
        }

        /// <summary>
        /// Inside this class, File and System name these nested classes, not System.IO.File or the
        /// System namespace.
        /// </summary>
        public class File
        {
            public const string Create = "file.create";
            public const string Size = "file.size";
            public const string Name = "file.name";
            public const string Exist = "file.exist";
        }

        public class Performance
        {
            public const string Apps = "perfapps";
            public const string Cpu = "perfcpu";
            public const string Ram = "perfram";
            public const string Service = "perfservice";
            public const string Temperature = "perftemp";
        }

        public class Plugin
        {
            public const string Trigger = "plugin.trigger";
            public const string PerfTrigger = "plugin.perf";
            public const string WatchTrigger = "plugin.watchtrigger";
        }

        public class System
        {
            public const string Temperature = "sys.temperature";
            public const string DeviceSecurity = "sys.dev.security";

            public class DiskDrive
            {
                public const string Health = "sys.diskdrive.health";
            }

            public class Partition
            {
                public const string FreeSpace = "sys.partition.freespace";
            }

            public class Process
            {
                /// <summary>
                /// The key stored for ProcessRunning is "sys.proc.exited", so rules must use that
                /// exact string to reach ProcessTrigger.
                /// </summary>
                public const string ProcessRunning = "sys.proc.exited";
            }

            public class Service
            {
                public const string Started = "sys.serv.started";
            }

            public class Gen
            {
                public const string Result = "sys.gen.result";
                public const string Code = "sys.gen.code";
            }
        }
    }
}
