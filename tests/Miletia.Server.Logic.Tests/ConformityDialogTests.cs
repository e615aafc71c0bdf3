using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Conformity;
using Miletia.Manager.Common.Conformity;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Inventory.System;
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
        public void AnEachRuleKeepsItsScopeWhenItsTemplateIsSavedAgain()
        {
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
    }
}
