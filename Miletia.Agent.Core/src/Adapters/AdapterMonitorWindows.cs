using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Threading;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Monitor;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Utils;
using Miletia.Common.Windows;
using Miletia.Common.Windows.Miscellaneous;
using Miletia.Common.Windows.Models;

namespace Miletia.Agent.Core.Adapters
{
    /// <summary>
    /// The Windows agent's monitor adapter: CPU and memory loads (in percent), temperatures (in
    /// degrees Celsius), running applications and services, messages to log, and dumps that pack
    /// the Windows event logs.
    /// </summary>
    public class AdapterMonitorWindows : AdapterMonitorBase
    {
        public AdapterMonitorWindows(IExecutor executor)
            : base(executor)
        {
        }

        public override IModel Do(ICommand<IModelCommand> command)
        {
            try
            {
                switch (command)
                {
                    case MonitorCpuCommand _:
                        return GetCpuLoad();
                    case MonitorRamCommand _:
                        return GetMemoryLoad();
                    case MonitorTempCommand _:
                        return GetTemperatures();
                    case ApplicationRunningCommand _:
                        return new ModelList<ApplicationModel>(Process.GetProcesses().Select(x => { using (x) return x.ProcessName; })
                                                                      .Distinct().Select(x => new ApplicationModel { Name = x }));
                    case ServiceRunningCommand _:
                        return UtilsWMI.GetServices();
                    case LoggerCommand _:
                        return Log(command.Model as LoggerModel);
                    case ToolsCommand _:
                        return command.Model ?? new ToolsModel();
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error while executing " + command.GetType().Name, ex);
                return new ModelError { MessageNumber = 20971523, Message = ex.Message, MessageParams = new[] { command.GetType().Name } };
            }
            return base.Do(command);
        }

        /// <summary>
        /// The load of every core over one second.
        /// </summary>
        private static IModel GetCpuLoad()
        {
            var cpuLoad = new CpuLoad();
            if (!cpuLoad.IsAvailable)
            {
                return new ModelError { MessageNumber = 20971524, Message = "The CPU times are not available" };
            }
            Thread.Sleep(1000);
            cpuLoad.Update();
            return new ModelList<MonitorCpuModel> { new MonitorCpuModel { Date = DateTime.UtcNow, Label = "CPU", UsedCpu = (long)Math.Round(cpuLoad.GetTotalLoad()) } };
        }

        private static IModel GetMemoryLoad()
        {
            var system = UtilsWMI.GetWmiObject(@"root\cimv2", "Win32_OperatingSystem", "FreePhysicalMemory", "TotalVisibleMemorySize").Single();
            var total = Convert.ToInt64(system["TotalVisibleMemorySize"]);
            var used = total - Convert.ToInt64(system["FreePhysicalMemory"]);
            return new ModelList<MonitorRamModel> { new MonitorRamModel { Date = DateTime.UtcNow, UsedMemory = used * 100 / total } };
        }

        /// <summary>
        /// The thermal zones' temperatures, then the disks'.
        /// </summary>
        private static IModel GetTemperatures()
        {
            var temperatures = new List<TemperatureInfo>();
            if (UtilsWMI.TryGetSystemTemperature(out var system))
            {
                temperatures.AddRange(system);
            }
            if (UtilsWMI.TryGetDisksTemperatures(out var disks))
            {
                temperatures.AddRange(disks);
            }
            if (temperatures.Count == 0)
            {
                return new ModelError { MessageNumber = 20971525, Message = "No temperature sensor is available" };
            }
            return new ModelList<MonitorTempModel>(temperatures.Select(x => new MonitorTempModel { Date = DateTime.UtcNow, Label = x.Name, Temperature = (long)Math.Round(x.Value) }));
        }

        private IModel Log(LoggerModel model)
        {
            if (model == null)
            {
                return new ModelError { MessageNumber = 1, Message = "Model is not a LoggerModel" };
            }
            var logger = Logger.GetLogger(this);
            switch (model.Level)
            {
                case LogLevel.Debug: logger.Debug(model.Message); break;
                case LogLevel.Info: logger.Info(model.Message); break;
                case LogLevel.Warn: logger.Warn(model.Message); break;
                case LogLevel.Error: logger.Error(model.Message); break;
                default: logger.Fatal(model.Message); break;
            }
            return model;
        }

        /// <summary>
        /// Exports each event log (with its messages, so it reads elsewhere) to a temporary folder
        /// packed as WindowsLogs.
        /// </summary>
        protected override void DumpSystemLogs(Package package)
        {
            var folder = new DirectoryInfo(Path.Combine(Path.GetTempPath(), OemConfiguration.ProductName + ".WindowsLogs"));
            if (folder.Exists)
            {
                folder.Delete(true);
            }
            folder.Create();
            var packageDirectory = new PackageDirectory("WindowsLogs");
            foreach (var eventLog in EventLog.GetEventLogs())
            {
                using (eventLog)
                {
                    var file = Path.Combine(folder.FullName, eventLog.Log + ".evtx");
                    try
                    {
                        ExportEventLog(eventLog.Log, file);
                        packageDirectory.AddFile(new FileInfo(file));
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this).Warn("Unable to export the event log " + eventLog.Log, ex);
                    }
                }
            }
            var metadata = new DirectoryInfo(Path.Combine(folder.FullName, "LocaleMetaData"));
            if (metadata.Exists)
            {
                packageDirectory.AddDirectory(metadata).Files.AddRange(metadata.GetFiles());
            }
            package.Add(packageDirectory);
        }

        /// <summary>
        /// Apart, so that a runtime without the event log reader fails here, for each log, rather
        /// than the whole dump.
        /// </summary>
        private static void ExportEventLog(string log, string file)
        {
            EventLogSession.GlobalSession.ExportLogAndMessages(log, PathType.LogName, "*", file);
        }
    }
}
