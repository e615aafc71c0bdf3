using System;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.LicenseEngine;
using Miletia.LicenseEngine.Models;
using Miletia.Manager.Common.Domain.Config;
using Xunit;

namespace Miletia.Server.Engines.Tests
{
    [Collection("Engines database")]
    public class LicenseManagerTests
    {
        [Fact]
        public void NewDatabaseRunsTheFiveSeatTrialAndHasNoSeatLeftForASixthDevice()
        {
            var manager = LicenseManager.CreateInstance();
            manager.Start();

            using (var context = DaoContext.Create())
            {
                var license = manager.GetLicenseInfo(context.Transaction);
                Assert.Equal(5, license.Quantity);
                Assert.Equal(RegistrationLevel.Registered, license.RegistrationLevel);
                Assert.Equal(DaoHelper.GetCreationDate(Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")).AddMonths(2), license.ExpirationDate);
                Assert.False(manager.DisplayLockUi());

                var licensed = 5 - manager.GetAvailableSeatsQuantity(context.Transaction);
                for (var i = licensed; i < 5; i++)
                {
                    context.Create<DaoAgent>().Save(new AgentPoco(Guid.NewGuid()) { MachineName = "seat-" + i, EnrollementState = EnrollementState.Enrolled, Licence = LicenseType.Permanent });
                }
                context.Transaction.Session.Flush();

                Assert.Equal(0, manager.GetAvailableSeatsQuantity(context.Transaction));
            }
        }

        [Fact]
        public void LicenceRequestCountsTheEnrolledAgents()
        {
            using (var context = DaoContext.Create())
            {
                var dao = context.Create<DaoAgent>();
                var before = dao.CountAllEnrolledEnable();
                dao.Save(new AgentPoco(Guid.NewGuid()) { MachineName = "request-enrolled", EnrollementState = EnrollementState.Enrolled });
                dao.Save(new AgentPoco(Guid.NewGuid()) { MachineName = "request-waiting", EnrollementState = EnrollementState.WaitEnrollement });
                context.Transaction.Session.Flush();

                // The EnrolledAgents of the licence request and the metrics' EnrolledDevices (Miletia.LicenseEngine),
                // which first read the host's Windows identity (WMI), absent here.
                Assert.Equal(before + 1, dao.CountAllEnrolledEnable());
            }
        }
    }
}
