using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Miletia.Agents.Tests
{
    /// <summary>
    /// A copy of an agent's build output folder (all of it) pointed at a fake manager, and the agent process run from it.
    /// </summary>
    internal sealed class AgentFolder : IDisposable
    {
        private Process process;

        public AgentFolder(string part, FakeManager manager)
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "agent-" + Guid.NewGuid());
            var output = System.IO.Path.Combine(RepositoryRoot, part, "bin", "Debug");
            foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                var target = System.IO.Path.Combine(Path, file.Substring(output.Length + 1));
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            File.Copy(manager.CertificatePath, System.IO.Path.Combine(Path, "miletia_certificate.cer"));
            var config = System.IO.Path.Combine(Path, "Miletia.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("https://localhost:443", manager.Url));
        }

        public static string RepositoryRoot
        {
            get
            {
                var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(System.IO.Path.Combine(directory.FullName, "Miletia.Agent.Core")))
                {
                    directory = directory.Parent;
                }
                return directory.FullName;
            }
        }

        public string Path { get; }

        public void Start(string file, string arguments, string extraPath = null)
        {
            var startInfo = new ProcessStartInfo(file, arguments) { WorkingDirectory = Path, UseShellExecute = false };
            if (extraPath != null)
            {
                startInfo.EnvironmentVariables["PATH"] = extraPath + ":" + Environment.GetEnvironmentVariable("PATH");
            }
            process = Process.Start(startInfo);
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(250);
            }
            return true;
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                if (!process.WaitForExit(15000))
                {
                    process.Kill();
                }
            }
            Directory.Delete(Path, true);
        }
    }
}
