/*
 * Windows monitoring adapter that passes the agent service to its base and can produce a set of
 * sample monitoring rules. GenerateFakeData builds three rules in memory, each with a list of
 * conditions and a notification task. It serializes every rule to an XML file named after its Guid
 * in the agent's monitoring rules folder, and returns the same rules wrapped in a
 * MonitoringRuleModel.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Runtime.InteropServices;
using Miletia.Adapter.Common.Monitoring;
using Miletia.Adapter.Common.Monitoring.Triggers.FileTriggers;
using Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.PerformanceTriggers;
using Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.SystemTriggers;
using Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.WriteFilterTriggers;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Notification;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Notification;
using Miletia.Common.Serialization;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Windows.Monitoring
{
    /// <summary>
    /// The platform attribute lists the Windows platform IDs this adapter applies to; the Guid
    /// attribute gives the type a fixed identity that stays the same across builds.
    /// </summary>
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
    [Guid("EB8361F5-BC41-4B6B-8CA6-8D637B0368A6")]
    public class MonitoringWindowsAdapter : MonitoringAdapter
    {
        /// <summary>
        /// The constructor only forwards the agent service; the AgentService used below comes from
        /// the base class.
        /// </summary>
        public MonitoringWindowsAdapter(IExecutor agentService) : base(agentService)
        {
        }

        protected override IModel GenerateFakeData()
        {
            #region Generation de Fichiers fake

            var listRules = new List<MonitorRule>();
            // First rule: four conditions that mix shell and file triggers over the
            // "sys.gen.result", "sys.gen.code" and "file.size" properties. It has a CheckFrequency
            // of 30 and an informational notification as its task.
            listRules.Add(new MonitorRule()
            {
                Guid = Guid.NewGuid(),
                Name = "testMonito",
                ConditionTriggers = new List<ConditionTrigger>()
                {
                    new ConditionTrigger()
                    {
                        // Each condition pairs a property name with an operator, a value and a
                        // trigger instance; ParamsTrigger carries what that trigger works on, here
                        // a command line.
                        OperatorTrigger = OperatorTrigger.Differs,
                        PropertyTrigger = "sys.gen.result",
                        UnitTrigger = "",
                        ValueTrigger = "Ping",
                        Trigger = new ShellTrigger(),
                        ParamsTrigger = "ping www.google.fr"
                    },
                    new ConditionTrigger()
                    {
                        OperatorTrigger = OperatorTrigger.GreaterThan,
                        PropertyTrigger = "file.size",
                        UnitTrigger = "K",
                        ValueTrigger = 10,
                        Trigger = new FileTrigger(),
                        ParamsTrigger = @"c:\testFolder\tata.txt"
                    },
                    new ConditionTrigger()
                    {
                        OperatorTrigger = OperatorTrigger.Equals,
                        PropertyTrigger = "sys.gen.code",
                        UnitTrigger = "",
                        ValueTrigger = "0",
                        Trigger = new ShellTrigger(),
                        ParamsTrigger = "ping www.google.fr"
                    },
                    new ConditionTrigger()
                    {
                        OperatorTrigger = OperatorTrigger.LowerThan,
                        PropertyTrigger = "sys.gen.code",
                        UnitTrigger = "",
                        ValueTrigger = 10,
                        Trigger = new ShellTrigger(),
                        ParamsTrigger = "ping www.google.fr"
                    }
                } as IList<ConditionTrigger>,
                CheckFrequency = 30,
                Task = new Miletia.Common.Command.Task()
                {
                    Commands = new List<ICommand<IModelCommand>>()
                    {
                        new NotificationCommand()
                        {
                            // WebGuid and the rule Guid are fresh on each call, so no two
                            // generated rules or notifications share an identity.
                            WebGuid = Guid.NewGuid(),
                            Notification = new NotificationMessage("OK", "tt correspond rule 1", NotificationType.Info, 10)
                        }
                    }
                }
            });

            // The second and third rules set no CheckFrequency, so it keeps whatever default
            // MonitorRule gives it.
            listRules.Add(new MonitorRule()
            {
                Guid = Guid.NewGuid(),
                Name = "testMonito3333",
                ConditionTriggers = new List<ConditionTrigger>()
                {
                    new ConditionTrigger()
                    {
                        OperatorTrigger = OperatorTrigger.LowerThan,
                        PropertyTrigger = "file.create",
                        UnitTrigger = "",
                        ValueTrigger = @"c:\testFolder\tota.txt",
                        Trigger = new FileTrigger(),
                        ParamsTrigger = @"c:\testFolder\"
                    }
                } as IList<ConditionTrigger>,
                Task = new Miletia.Common.Command.Task()
                {
                    Commands = new List<ICommand<IModelCommand>>()
                    {
                        new NotificationCommand()
                        {
                            WebGuid = Guid.NewGuid(),
                            Notification = new NotificationMessage("OK", "le fichier tota existe pas", NotificationType.Info, 10)
                        }
                    }
                }
            });

            listRules.Add(new MonitorRule()
            {
                Guid = Guid.NewGuid(),
                Name = "testMonito14597",
                ConditionTriggers = new List<ConditionTrigger>()
                {
                    new ConditionTrigger()
                    {
                        // The third rule uses the registry key property with a boolean value,
                        // handled by RegistryTrigger, the type that TriggerWindowsProperties maps
                        // to that name.
                        OperatorTrigger = OperatorTrigger.Equals,
                        PropertyTrigger = "sys.reg.key",
                        UnitTrigger = "",
                        ValueTrigger = true,
                        Trigger = new RegistryTrigger(),
                        ParamsTrigger = @"HKEY_LOCAL_MACHINE\SOFTWARE\\testKey\pouet"
                    }
                } as IList<ConditionTrigger>,
                Task = new Miletia.Common.Command.Task()
                {
                    Commands = new List<ICommand<IModelCommand>>()
                    {
                        new NotificationCommand()
                        {
                            WebGuid = Guid.NewGuid(),
                            Notification = new NotificationMessage("OK", "le registre pop", NotificationType.Info, 10)
                        }
                    }
                }
            });

            // Every call creates new Guids, so each run writes new files rather than overwriting
            // earlier ones; FileMode.Create would truncate a file that had the same name.
            foreach (var rule in listRules)
            {
                var data = Serializer.GetSerializer().Serialize(rule);

                var name = string.Format("{0}.xml", rule.Guid);
                // The folder comes from the agent configuration and must already exist, since the
                // FileStream constructor throws when the directory is missing.
                var file = System.IO.Path.Combine(AgentService.AgentConfiguration.MiletiaMonitoringRulesFolder, name);

                // The using block closes the stream before the log line, so the file is complete
                // when its path is reported.
                using (var monitorfile = new System.IO.FileStream(file, System.IO.FileMode.Create))
                {
                    monitorfile.Write(data, 0, data.Length);
                }

                Logger.GetLogger(this).Debug("Add new serialized rule file : {0}", file);
            }

            #endregion

            // The returned model holds the same in-memory rule objects that were serialized, not
            // copies read back from disk.
            return new MonitoringRuleModel() { MonitorRules = listRules };
        }
    }
}
