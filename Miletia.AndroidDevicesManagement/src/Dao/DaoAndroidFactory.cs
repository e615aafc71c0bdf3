/*
 * Builds the Android-specific repositories on top of DaoFactory. Every method returns a new
 * repository bound to the DaoTransaction passed in, and nothing is cached, so two calls with the
 * same transaction yield two distinct objects.
 */
using Miletia.AndroidDevicesManagement.Dao.Repository;
using Miletia.Dao;

namespace Miletia.AndroidDevicesManagement.Dao
{
    internal class DaoAndroidFactory : DaoFactory
    {
        /// <summary>
        /// The first three creators are internal and virtual, so a subclass of this factory can
        /// return its own repository instances. The remaining creators are public and non-virtual,
        /// so their construction cannot be replaced that way.
        /// </summary>
        internal virtual DaoAndroidSignupUrl CreateDaoAndroidSignupUrl(DaoTransaction daoTransaction)
        {
            return new DaoAndroidSignupUrl(daoTransaction);
        }

        internal virtual DaoAndroidEnterprise CreateDaoAndroidEnterprise(DaoTransaction daoTransaction)
        {
            return new DaoAndroidEnterprise(daoTransaction);
        }

        internal virtual DaoAndroidPolicy CreateDaoAndroidPolicy(DaoTransaction daoTransaction)
        {
            return new DaoAndroidPolicy(daoTransaction);
        }

        public DaoAndroidEnrollmentToken CreateDaoAndroidEnrollmentToken(DaoTransaction daoTransaction)
        {
            return new DaoAndroidEnrollmentToken(daoTransaction);
        }

        public DaoAndroidPubSubNotification CreateDaoAndroidPubSubNotification(DaoTransaction daoTransaction)
        {
            return new DaoAndroidPubSubNotification(daoTransaction);
        }

        public DaoAndroidDevice CreateDaoAndroidDevice(DaoTransaction daoTransaction)
        {
            return new DaoAndroidDevice(daoTransaction);
        }

        public DaoAndroidDeviceAgent CreateDaoAndroidDeviceAgent(DaoTransaction daoTransaction)
        {
            return new DaoAndroidDeviceAgent(daoTransaction);
        }

        public DaoAndroidOperation CreateDaoAndroidOperation(DaoTransaction daoTransaction)
        {
            return new DaoAndroidOperation(daoTransaction);
        }
    }
}
