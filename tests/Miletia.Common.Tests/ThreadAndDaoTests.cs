using System;
using System.IO;
using System.Linq;
using System.Threading;
using LiteDB;
using Miletia.Common.Dao;
using Miletia.Common.ThreadUtils;
using Xunit;

namespace Miletia.Common.Tests
{
    public class ThreadAndDaoTests
    {
        [Fact]
        public void ThreadRunsItsArgumentReportsFailureAndCanBeStartedAgain()
        {
            var done = new AutoResetEvent(false);
            Exception failure = null;
            var total = 0;
            var thread = ThreadManager.CreateThread<int>(x => { if (x < 0) throw new InvalidOperationException("negative"); total += x; }, "Test_Thread", true);
            thread.ThreadFailed += (t, e) => failure = e;
            thread.ThreadCompleted += t => done.Set();

            thread.Start(5, true);
            Assert.True(done.WaitOne(5000));
            thread.Start(-1);
            Assert.True(done.WaitOne(5000));

            Assert.Equal(5, total);
            Assert.IsType<InvalidOperationException>(failure);
            Assert.False(thread.IsRunning);
        }

        [EntityInfo(Name = "items")]
        public class ItemPoco : Entity, IEquatable<ItemPoco>
        {
            [BsonId(false)]
            public string Key { get; set; }
            public string Value { get; set; }
            public bool Equals(ItemPoco other) => other != null && Key == other.Key && Value == other.Value;
        }

        private sealed class DaoItem : DaoBase<ItemPoco, Tuple<string, string>>
        {
            public DaoItem(ILiteDatabase database) : base(database) { }
            protected override ILiteQueryable<ItemPoco> FindPredicate(ILiteQueryable<ItemPoco> query, Tuple<string, string> model) => query.Where(x => x.Key == model.Item1);
            protected override void Load(Tuple<string, string> model, ref ItemPoco poco) { poco.Key = model.Item1; poco.Value = model.Item2; }
        }

        [Fact]
        public void DaoSavesUpdatesOnlyOnChangeAndRollsBack()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            try
            {
                using (var database = new LiteDatabase(file))
                using (var dao = new DaoItem(database))
                {
                    Assert.True(dao.Save(Tuple.Create("a", "1"), DateTime.UtcNow));
                    Assert.False(dao.Update(Tuple.Create("a", "1"), DateTime.UtcNow));
                    Assert.True(dao.Update(Tuple.Create("a", "2"), DateTime.UtcNow));
                    Assert.False(dao.Update(Tuple.Create("b", "1"), DateTime.UtcNow));

                    Assert.True(dao.BeginTransaction());
                    Assert.True(dao.Delete("a"));
                    dao.Rollback();

                    var keys = new[] { "x" };
                    Assert.Equal("2", dao.Get(x => !keys.Contains(x.Key)).Single().Value);
                    Assert.True(dao.Exists(x => x.Key == "a"));
                    Assert.True(dao.Drop());
                    Assert.False(dao.Exists(x => x.Key == "a"));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
