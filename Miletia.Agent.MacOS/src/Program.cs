/*
 * Starts the macOS agent process. It names the launcher thread, configures logging and hooks an
 * unhandled-exception logger. It then fetches the shared service, initialises it, starts it and
 * parks the main thread indefinitely.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Config;
using Miletia.Common.Agent;
using Miletia.Agent.MacOS;
using Miletia.Toolkit.Logging;


namespace Miletia.Agent.MacOS
{
    static class Launcher
    {
        private static void Main(string[] args)
        {

            Thread.CurrentThread.Name = "Miletia.Service.Launcher";
            // Must run before the next line, because "log4net.config" is a relative path resolved
            // against the current directory, which becomes the executable's folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), new FileInfo("log4net.config"));
            // No NTP server is configured: the toolkit's log writes its entries at once instead of buffering them.
            Miletia.Toolkit.Time.NtpClient.Disabled = true;
            Logger.GetLogger(typeof(Launcher), "MiletiaLogger").Info("ServiceBase.Run");
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Program_UnhandledException);
            // The cast exposes Init and StartAgentService; Init runs first so the service is set
            // up before it starts.
            var agentService = (Miletia.Agent.Core.AgentService)AgentServiceMacOs.GetAgentService();
            agentService.Init();
            agentService.StartAgentService();
            Logger.GetLogger(typeof(Launcher), "MiletiaLogger").Info("End Service");
            // A timeout of -1 waits forever, so Main never returns and this thread stays blocked
            // while the service runs.
            Thread.Sleep(-1);
        }

        private static void Program_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The "as" cast yields null when the thrown object is not an Exception, so the entry
            // is then logged without exception details.
            Logger.GetLogger(typeof(Launcher), "MiletiaLogger").Emergency("An unhandled exception occured !", e.ExceptionObject as Exception);
        }
    }
}
