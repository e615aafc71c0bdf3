using System;
using System.IO;
using Miletia.Common.Utils;
using Xunit;

namespace Miletia.Common.Tests
{
    public class PackageTests
    {
        [Fact]
        public void PackageZipsFoldersReadsItsInfoFileExtractsAndClearsWhatItExtracted()
        {
            var work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var source = Directory.CreateDirectory(Path.Combine(work, "source"));
            File.WriteAllText(Path.Combine(source.FullName, "info.txt"), "{\"TimeOut\":5}");
            var logs = Directory.CreateDirectory(Path.Combine(source.FullName, "logs"));
            File.WriteAllText(Path.Combine(logs.FullName, "agent.log"), "line");
            try
            {
                var package = new Package(Path.Combine(work, "dump"));
                package.Add(new FileInfo(Path.Combine(source.FullName, "info.txt")));
                var folder = new PackageDirectory("logs");
                folder.AddFile(new FileInfo(Path.Combine(logs.FullName, "agent.log")));
                package.Add(folder);
                var zip = package.Create();
                Assert.Equal(Path.Combine(work, "dump.zip"), zip);

                var target = Path.Combine(work, "target");
                var deployed = new Package(zip);
                Assert.Equal("{\"TimeOut\":5}", deployed.ExtractInfoFile());
                deployed.ExtractPackage(target);
                Assert.Equal("line", File.ReadAllText(Path.Combine(target, "logs", "agent.log")));

                File.WriteAllText(Path.Combine(target, "kept.txt"), "mine");
                deployed.ClearencePackage(target);
                Assert.False(Directory.Exists(Path.Combine(target, "logs")));
                Assert.Equal(new[] { Path.Combine(target, "kept.txt") }, Directory.GetFiles(target));
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }
    }
}
