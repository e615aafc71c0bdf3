using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Conformity;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Conformity;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.Groups;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Tests;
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
                PropertyType = ConformityPropertyType.Basic,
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

        [Fact]
        public void ComplianceOfAnEnrolledDeviceIsComputedForTheTemplatesOfItsGroup()
        {
            MariaDb.Initialize();
            ConformityTemplatePoco ofItsGroup, ofAnotherGroup;
            int agentId;
            using (var context = DaoContext.Create())
            {
                var daoGroup = context.Create<DaoGroupManual>();
                var lab = new GroupManual { Name = "compliance-lab", Level = 1 };
                var office = new GroupManual { Name = "compliance-office", Level = 1 };
                daoGroup.Save(lab);
                daoGroup.Save(office);
                // Stored as enrolment leaves a device.
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-compliance", EnrollementState = EnrollementState.Enrolled };
                agent.Inventory.ApplicationsInstalled = new List<ApplicationInstalledPoco> { new ApplicationInstalledPoco { Name = "7-Zip 19.00 (x64)", Version = "19.0" } };
                agent.UpdateGroupAfterMove(lab);
                context.Create<DaoAgent>().Save(agent);
                agentId = agent.Id;
                var daoConformity = context.Create<DaoConformity>();
                ofItsGroup = Template("compliance-of-lab", lab);
                ofAnotherGroup = Template("compliance-of-office", office);
                daoConformity.Save(ofItsGroup);
                daoConformity.Save(ofAnotherGroup);
            }

            // The web manager's start runs the engine over the stored templates.
            ((IDaoExtension)ConformityEngine.Instance).Start();

            Assert.True(TestDatabase.WaitFor(() => ConformityEngine.Instance.GetComplianceResult(ofItsGroup, null).Any(x => x.AgentId == agentId && x.Result == true)));
            Assert.DoesNotContain(ConformityEngine.Instance.GetComplianceResult(ofAnotherGroup, null), x => x.AgentId == agentId && x.Result == true);
        }

        private static ConformityTemplatePoco Template(string name, GroupManual group)
        {
            var template = new ConformityTemplatePoco { Name = name, GroupsGranted = new List<GroupManual> { group } };
            var property = VersionRule("18.5");
            property.Template = template;
            template.Properties.Add(property);
            return template;
        }
    }
}
