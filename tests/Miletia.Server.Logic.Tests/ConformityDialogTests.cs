using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Conformity;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Manager.Common.Conformity;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Conformity;
using Miletia.Web.Manager.ControllersUtils;
using Xunit;

namespace Miletia.Server.Logic.Tests
{
    public class ConformityDialogTests
    {
        // A rule as the conformity form saves it from the dialog's property: its kind, path, first
        // unit, the equal comparator, a value and the scope chosen (None when the form has none).
        private static ConformityPropertyPoco Rule(ConformityCreationWebDialog dialog, string name, string value, ConformityValueType scope)
        {
            var property = dialog.Properties.Single(x => x.Name == name);
            return new ConformityPropertyPoco
            {
                PropertyType = property.PropertyType,
                Type = property.Type,
                UnitType = property.UnitTypes.First().Type,
                Comparator = property.Comparators.Single(x => x.Name == "Common_Equal").Comparator,
                Value = value,
                ValueType = scope
            };
        }

        private static AgentPoco Agent(string osName, string gateway)
        {
            var agent = new AgentPoco();
            agent.Inventory.OperatingSystem = new OperatingSystemPoco { OsName = osName };
            agent.Networks = new List<NetworkPoco> { new NetworkPoco { AdapterName = "Wi-Fi", Gateway = "10.0.0.1" }, new NetworkPoco { AdapterName = "Ethernet", Gateway = gateway } };
            return agent;
        }

        [Fact]
        public void RulesOfTheDialogsAgentAndNetworkPropertiesAreEvaluated()
        {
            var os = new ConformityCreationWebDialog { Properties = new List<ConformityPropertyCreationJson>() };
            ConformityUtils.GetPropertyDialogSoftware(TypeOfSoftwareAndOsProperty.OperatingSystem, os);
            var network = new ConformityCreationWebDialog { Properties = new List<ConformityPropertyCreationJson>() };
            ConformityUtils.GetPropertyDialogCardAndDisksConfiguration(TypeOfCardsAndDisksProperty.Network, network);
            var rules = new[]
            {
                Rule(os, "QueryOperatingSystem_OsName", "Windows 10*", ConformityValueType.None),
                Rule(network, "QueryNetwork_Gateway", "192.168.1.254", ConformityValueType.Any)
            };
            var matching = Agent("Windows 10 Pro", "192.168.1.254");
            var other = Agent("Windows 7 Professional", "192.168.2.254");

            foreach (var rule in rules)
            {
                Assert.True(ConformityEngine.Instance.CalculateConformityPropertyResult(rule, matching, null).Result, rule.Type);
                Assert.False(ConformityEngine.Instance.CalculateConformityPropertyResult(rule, other, null).Result, rule.Type);
            }
        }

        [Fact]
        public void ASizeRuleWithADecimalValueIsComparedToTheDeviceSize()
        {
            var memory = new ConformityCreationWebDialog { Properties = new List<ConformityPropertyCreationJson>() };
            ConformityUtils.GetPropertyDialogCardAndDisksConfiguration(TypeOfCardsAndDisksProperty.Memory, memory);
            var agent = new AgentPoco();
            agent.Inventory.Memories = new List<CardMemoryPoco> { new CardMemoryPoco { Size = 3L << 29 } };

            // The module holds 1.5 GB.
            Assert.True(ConformityEngine.Instance.CalculateConformityPropertyResult(Rule(memory, "QueryMemories_Size", "1.5", ConformityValueType.Any), agent, null).Result);
        }

        [Fact]
        public void AnEachRuleKeepsItsScopeWhenItsTemplateIsSavedAgain()
        {
            MariaDb.Initialize();
            var network = new ConformityCreationWebDialog { Properties = new List<ConformityPropertyCreationJson>() };
            ConformityUtils.GetPropertyDialogCardAndDisksConfiguration(TypeOfCardsAndDisksProperty.Network, network);
            var template = new ConformityTemplatePoco();
            template.Properties.Add(Rule(network, "QueryNetwork_Gateway", "10.0.0.1", ConformityValueType.Each));
            var saved = new List<ConformityPropertyPoco>();

            // The form opens the template and posts its rules back unchanged.
            ConformityControllerUtils.AddGroupProperties(template, ConformityControllerUtils.EditionGetPropertiesData(template, null, null), null, 1, null, saved);

            Assert.Equal(ConformityValueType.Each, saved.Single().ValueType);
            Assert.False(ConformityEngine.Instance.CalculateConformityPropertyResult(saved.Single(), Agent("Windows 10 Pro", "192.168.1.254"), null).Result);
        }

        [Fact]
        public void EachOperatorAndUnitTheDialogOffersIsEvaluatedByTheEngine()
        {
            // A device on which a monitoring rule is published and has an open incident, and whose
            // date custom field holds 2024-05-01.
            MariaDb.Initialize();
            var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-dialog-lists" };
            string fieldId;
            using (var context = DaoContext.Create())
            {
                context.Create<DaoAgent>().Save(agent);
                var field = new CustomFieldPoco { CustomFieldName = "dialog-lists-date", CustomFieldType = CustomFieldType.Date, CreateDate = DateTime.Now };
                context.Create<DaoCustomField>().Save(field);
                context.Create<DaoAgentCustomField>().Save(new CustomFieldAgentPoco { CustomField = field, Agent = agent, Value = "2024-05-01" });
                fieldId = field.Id.ToString();
                var rule = new MonitoringRulePoco { Guid = Guid.NewGuid(), Name = "dialog-lists-rule", Enabled = true };
                context.Create<DaoMonitoringRule>().Save(rule);
                context.Create<DaoMonitoringRuleAssigned>().Save(new MonitoringRuleAssignedPoco(agent, rule));
                context.Create<DaoIncidentManagement>().Save(new IncidentManagementPoco { Agent = agent, MonitoringRule = rule, StartDate = DateTime.UtcNow, EndDate = DateTime.MinValue, Status = IncidentManagementStatus.Open });
            }
            agent.Inventory.Bios.Date = new DateTime(2020, 6, 15);
            agent.Inventory.Computer.TpmVersion = "2.0";
            agent.Inventory.Processors = new List<ProcessorPoco> { new ProcessorPoco { Cores = 8, Frequency = 2400 } };
            agent.Inventory.Partitions = new List<DrivePartitionPoco> { new DrivePartitionPoco { Letter = "/", Size = 2L << 40 } };
            agent.DeviceSecurity = new DeviceSecurityPoco { Antivirus = WSC_SECURITY_PROVIDER_HEALTH.GOOD };

            var dialog = new ConformityCreationWebDialog { Properties = new List<ConformityPropertyCreationJson>() };
            ConformityUtils.GetPropertyDialogHardWare(TypeOfHardwareBaseProperty.BIOS, dialog);
            ConformityUtils.GetPropertyDialogHardWare(TypeOfHardwareBaseProperty.Processors, dialog);
            ConformityUtils.GetPropertyDialogHardWare(TypeOfHardwareBaseProperty.Computer, dialog);
            ConformityUtils.GetPropertyDialogCardAndDisksConfiguration(TypeOfCardsAndDisksProperty.Partition, dialog);
            ConformityUtils.GetPropertyDialogSoftware(TypeOfSoftwareAndOsProperty.DeviceSecurity, dialog);
            ConformityUtils.GetPropertyDialogManagerConfiguration(TypeOfManagerConfigurationProperty.MonitoringAndIncident, dialog);
            ConformityUtils.GetPropertyDialogManagerConfiguration(TypeOfManagerConfigurationProperty.CustomField, dialog);
            // For each property and each unit its list offers: a value below the device's, the
            // device's, and one above it (the partition's 2 TiB in each size unit).
            var values = new Dictionary<(string, ConformityUnitType), string>
            {
                [("QueryBios_Date", ConformityUnitType.Date)] = "2019-01-01|2020-06-15|2021-01-01",
                [(ConformityUtils.CustomFieldDateLocalization, ConformityUnitType.Date)] = "2020-01-01|2024-05-01|2025-01-01",
                [("QueryProcessors_TotalCores", ConformityUnitType.Numeric)] = "4|8|16",
                [("QueryProcessors_TotalCores", ConformityUnitType.Text)] = "4|8|16",
                [("QueryProcessors_Frequency", ConformityUnitType.MegaHertz)] = "1200|2400|4800",
                [("QueryComputer_TpmVersion", ConformityUnitType.Version)] = "1.2|2.0|3.0",
                [("QueryComputer_TpmVersion", ConformityUnitType.Text)] = "1.2|2.0|3.0",
                [("QueryConformityPartitions_Size", ConformityUnitType.GigaBytes)] = "1024|2048|4096",
                [("QueryConformityPartitions_Size", ConformityUnitType.MegaBytes)] = "1048576|2097152|4194304",
                [("QueryConformityPartitions_Size", ConformityUnitType.TeraBytes)] = "1|2|4",
                [("QueryConformityAntivirus", ConformityUnitType.Security)] = "|enabled|disabled",
                [("QueryConformityMonitoringRules", ConformityUnitType.MonitoringRuleCommand)] = "|dialog-lists-rule|dialog-lists-other"
            };
            // Per comparator the dialog lists: the value a rule the device meets holds, then one
            // it does not meet ({0} below, {1} the device's, {2} above).
            var cases = new Dictionary<string, string>
            {
                ["Common_Equal"] = "{1}|{2}", ["Common_Different"] = "{2}|{1}",
                ["Common_GreaterEqual"] = "{1}|{2}", ["Common_LessEqual"] = "{1}|{0}",
                ["Common_Greater"] = "{0}|{1}", ["Common_Less"] = "{2}|{1}",
                ["Common_Between"] = "{0};{2}|{2};{2}",
                ["Common_Published"] = "{1}|{2}", ["Common_NotPublished"] = "{2}|{1}", ["Common_NotHavingIncident"] = "{2}|{1}"
            };

            var checkedUnits = 0;
            using (var context = DaoContext.Create(true))
            {
                foreach (var property in dialog.Properties.Where(x => values.Keys.Any(k => k.Item1 == x.Name)))
                {
                    foreach (var unit in property.UnitTypes)
                    {
                        var device = values[(property.Name, unit.Type)].Split('|');
                        foreach (var comparator in ConformityUtils.LoadComparatorListFromTypeIfSpecified(unit.Type))
                        {
                            var passAndFail = string.Format(cases[comparator.Name], device).Split('|');
                            for (var i = 0; i < 2; i++)
                            {
                                var rule = new ConformityPropertyPoco
                                {
                                    PropertyType = property.PropertyType, Type = property.Type, Property = property.Name == ConformityUtils.CustomFieldDateLocalization ? fieldId : null, UnitType = unit.Type,
                                    Comparator = comparator.Comparator, Value = passAndFail[i], ValueType = ConformityValueType.Any
                                };
                                Assert.True(ConformityEngine.Instance.CalculateConformityPropertyResult(rule, agent, context.Transaction).Result == (i == 0),
                                    $"{property.Name} {unit.Name} {comparator.Name} {rule.Value}");
                            }
                        }
                        checkedUnits++;
                    }
                }
            }
            Assert.Equal(values.Count, checkedUnits);
        }
    }
}
