using System;
using System.Collections.Generic;
using Miletia.Tests;
using Miletia.Manager.Common.Monitoring;
using Xunit;

namespace Miletia.Dao.Tests
{
    /// <summary>
    /// An empty database of its own on the MariaDB of .ci/mariadb.sh, the shipped hibernate.cfg.xml
    /// pointed at it, and the DAO initialized once for all tests.
    /// </summary>
    public sealed class DatabaseFixture : IDisposable
    {
        public string DatabaseName { get; } = TestDatabase.UniqueName("miletia_test_");

        public RecordingMonitoringEngine MonitoringEngine { get; } = new RecordingMonitoringEngine();

        public DatabaseFixture()
        {
            TestDatabase.Create(DatabaseName);
            DaoHelper.InitializeHelper(MonitoringEngine);
        }

        public long Scalar(string sql) => TestDatabase.Scalar(DatabaseName, sql);

        public void Dispose()
        {
            DaoHelper.CurrentHelper?.SessionFactory.Close();
            TestDatabase.Drop(DatabaseName);
        }
    }

    public sealed class RecordingMonitoringEngine : IMonitoringEngine
    {
        public List<object[]> Calls { get; } = new List<object[]>();

        public void Process(params object[] parameters)
        {
            Calls.Add(parameters);
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
