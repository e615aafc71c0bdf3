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
    }
}
