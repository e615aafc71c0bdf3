using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Miletia.Common.Logging;
using Miletia.Common.Windows;
using CommandLine;
using CommandLine.Text;

namespace Miletia.Tools.SetWallpaper
{
    /// <summary>
    /// Program entry point
    /// </summary>
    public static class Launcher
    {
        /// <summary>
        /// The logger
        /// </summary>
        static readonly ILogger _logger;

        /// <summary>
        /// Initializes the <see cref="Launcher"/> class.
        /// </summary>
        static Launcher()
        {
            _logger = Logger.GetLogger(typeof(Launcher));
        }

        /// <summary>
        /// Applies the wallpaper.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <returns>0 if success, 1 otherwise</returns>
        static int ApplyWallpaper(ApplyOptions options)
        {
            try
            {
                if (options == null)
                    throw new ArgumentNullException("options");
                // Launches the debugger before any work so the hidden --debug option can attach to
                // the wallpaper update from its very first call.
                if (options.Debug)
                    Debugger.Launch();
                _logger.Debug("Begin ApplyWallpaper");
                // Disposing the wallpaper object right after the update releases it even when
                // UpdateDesktop throws.
                using (var wallpaper = new Wallpaper())
                    wallpaper.UpdateDesktop();
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurs while applying the wallpaper", ex);
                // Keeps any non-zero exit code that was set earlier and only turns success into a
                // failure, so the value returned is never 0 after an exception.
                if (Environment.ExitCode == 0)
                    Environment.ExitCode = 1;
            }
            finally
            {
                _logger.Debug("End ApplyWallpaper");
            }
            return Environment.ExitCode;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        const short SW_HIDE = 0;

        /// <summary>
        /// Program entry point
        /// </summary>
        /// <param name="args">The program arguments</param>
        /// <returns>0 if success, 1 if the wallpaper could not be applied or the arguments were wrong and -1 if an unexpected error occurred</returns>
        public static int Main(string[] args)
        {
            // log4net.config beside the program
            Logger.ConfigureBeside(Assembly.GetEntryAssembly());
            // Hides the console window before any parsing or logging so it does not flash on
            // screen; output written to the console still goes to the hidden window. Only Windows
            // has these user32/kernel32 entry points.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                ShowWindow(GetConsoleWindow(), SW_HIDE);
            try
            {
                var parser = new Parser(settings =>
                {
                    settings.AutoHelp = true;
                    settings.AutoVersion = true;
                    settings.HelpWriter = Console.Error;
                });
                var result = parser.ParseArguments<ApplyOptions>(args);
                return result.MapResult(
                    (ApplyOptions opts) => ApplyWallpaper(opts),
                    errors => DisplayHelp(result)
                );
            }
            catch (Exception ex)
            {
                // Only the message is logged here; the exception passed to the logger is dropped.
                _logger.Error(ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Displays the help.
        /// </summary>
        /// <param name="result">The result.</param>
        static int DisplayHelp<T>(ParserResult<T> result)
        {
            Console.WriteLine(HelpText.AutoBuild(result, current => HelpText.DefaultParsingErrorsHandler(result, current)));
            return 1;
        }
    }
}
