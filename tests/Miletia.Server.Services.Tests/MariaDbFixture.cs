using Miletia.Dao;
using Miletia.Tests;

namespace Miletia.Server.Services.Tests
{
    /// <summary>
    /// Points the DAO at the MariaDB that .ci/mariadb.sh starts (settings from the environment or
    /// from its env file), in a database of its own, and builds the schema once.
    /// </summary>
    public sealed class MariaDbFixture
    {
        public MariaDbFixture()
        {
            TestDatabase.Create(TestDatabase.Name("services"));
            DaoHelper.InitializeHelper();
        }
    }
}
