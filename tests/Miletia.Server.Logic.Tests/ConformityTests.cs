using System.Collections.Generic;
using Miletia.Common.Conformity;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Conformity;
using Xunit;

namespace Miletia.Server.Logic.Tests
{
    public class ConformityTests
    {
        private static ConformityPropertyPoco VersionRule(string minimum)
        {
            return new ConformityPropertyPoco
            {
                Type = "Inventory.ApplicationsInstalled.Version;Name",
                PropertyType = ConformityPropertyType.Property,
                ValueType = ConformityValueType.NoActivation,
                Property = "7-zip*",
                UnitType = ConformityUnitType.Version,
                Comparator = ConformityOperatorType.GreatherOrEqualThan,
                Value = minimum
            };
        }

        [Fact]
        public void TemplatePropertiesAreEvaluatedAgainstTheAgentInventory()
        {
            var agent = new AgentPoco();
            agent.Inventory.ApplicationsInstalled = new List<ApplicationInstalledPoco>
            {
                new ApplicationInstalledPoco { Name = "7-Zip 19.00 (x64)", Version = "19.0" },
                new ApplicationInstalledPoco { Name = "Notepad++", Version = "8.4" }
            };

            var passing = ConformityEngine.Instance.CalculateConformityPropertyResult(VersionRule("18.5"), agent, null);
            var failing = ConformityEngine.Instance.CalculateConformityPropertyResult(VersionRule("21.0"), agent, null);

            Assert.True(passing.Result);
            Assert.Equal("19.0", passing.AgentValue);
            Assert.False(failing.Result);
        }
    }
}
