using Miletia.Dao;
using Miletia.Tests;
using Xunit;

namespace Miletia.Server.Engines.Tests
{
    /// <summary>
    /// A database of its own on the MariaDB that .ci/mariadb.sh starts (settings from the
    /// environment or its env file), with the schema built once by the DAO.
    /// </summary>
    public sealed class EngineDatabase
    {
        public EngineDatabase()
        {
            TestDatabase.Create(TestDatabase.Name("engines"));
            DaoHelper.InitializeHelper();
        }
    }

    [CollectionDefinition("Engines database")]
    public class EngineDatabaseCollection : ICollectionFixture<EngineDatabase>
    {
    }
}
