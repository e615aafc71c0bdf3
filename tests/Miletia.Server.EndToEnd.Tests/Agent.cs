using System;
using System.Diagnostics;
using System.IO;

namespace Miletia.Server.EndToEnd.Tests
{
    /// <summary>
    /// A copy of the Windows agent's build output folder set up as the README says (Communication.Url
    /// and the server's certificate), run by mono-service.
    /// </summary>
    internal sealed class Agent : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "miletia-e2e-agent-" + Guid.NewGuid().ToString("N"));
        private Process process;

        public Agent(WebManager manager)
        {
            var output = Path.Combine(WebManager.RepositoryRoot, "Miletia.Agent.Core", "bin", "Debug");
            foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(path, file.Substring(output.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            File.Copy(manager.CertificatePath, Path.Combine(path, "miletia_certificate.cer"));
            var config = Path.Combine(path, "Miletia.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("https://localhost:443", manager.AgentUrl));
        }

        public void Start()
        {
            process = Process.Start(new ProcessStartInfo("mono-service", $"--debug -l:{path}/agent.lock -d:{path} XcaliburW.Agent.Windows.exe")
            {
                WorkingDirectory = path,
                UseShellExecute = false
            });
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
            Directory.Delete(path, true);
        }
    }
}
