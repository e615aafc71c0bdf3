using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Miletia.Common;
using Miletia.InstallScreen.Launcher.AssemblyUtils;
using CommandLine;
using Miletia.Common.Logging;

namespace Miletia.InstallScreen.Launcher
{
    public static class Program
    {
        private static readonly string AssemblyOriginalFullPath;

        private static readonly string AssemblyCopyFullPath;

        private static readonly string AssemblyCurrentDirectory;

        private static readonly string FolderPathAppData;

        private const string EXE_EXT = ".exe";

        /// <summary>
        /// The resolver is registered before OemConfiguration is first used here, so that assembly
        /// can be resolved. The copy goes to ApplicationData\ProductName\ProcessName.exe.
        /// </summary>
        static Program()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new AssemblyResolver().AssemblyResolve;

            var asm = Assembly.GetExecutingAssembly();
            var current = Process.GetCurrentProcess();
            var asmDirectory = new FileInfo(asm.Location).Directory;

            if (asmDirectory == null)
                throw new Exception(string.Format("Unable to find current executing assembly folder : {0}", asm.Location));
            FolderPathAppData = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            AssemblyOriginalFullPath = asm.Location;
            AssemblyCopyFullPath = Path.Combine(Path.Combine(FolderPathAppData, OemConfiguration.ProductName), current.ProcessName + EXE_EXT);
            AssemblyCurrentDirectory = asmDirectory.FullName;
        }


        [STAThread]
        public static int Main(string[] args)
        {
            // log4net.config beside the program
            Logger.ConfigureBeside(Assembly.GetEntryAssembly());
            // With no arguments the process acts as the launcher: it copies itself, starts the
            // copy and exits with 0.
            if (args.Length == 0)
            {
                StartShadow();
                return 0;
            }


            var parserResult = Parser.Default.ParseArguments<Options>(args);
            return parserResult
                .MapResult(
                    options =>
                    {
                        return ProcessInstallScreen(options);
                    },
                    errors =>
                    {
                        return DisplayHelp(parserResult);
                    });
        }

        private static int ProcessInstallScreen(Options options)
        {
            try
            {
                // Without -s this is the launcher. With -s this is the copy started by
                // StartShadow, and it hosts the screen.
                if (!options.Shadow)
                    StartShadow();
                else
                    LoadDomain(options);
            }
            catch (Exception exc)
            {
                // Failures are appended to Log.InstallScreen.Main.txt in ApplicationData, and the
                // exit code stays 0.
                using (var sw = new StreamWriter(string.Format("{0}{1}{2}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.DirectorySeparatorChar, "Log.InstallScreen.Main.txt"), true))
                {
                    sw.WriteLine(exc.Message);
                    sw.WriteLine(exc.StackTrace);
                    if (exc.InnerException != null)
                    {
                        sw.WriteLine(exc.InnerException.Message);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// The process ends at once, so ApplicationExit handlers do not run, including the keyboard
        /// hook release.
        /// </summary>
        public static void ExitApplication()
        {
            var process = System.Diagnostics.Process.GetCurrentProcess();
            process.Kill();
        }

        #region private methods

        /// <summary>
        /// options.Path is the original install folder passed with -p. It goes to
        /// AssemblyShadow.Create together with the two dependency names.
        /// </summary>
        private static void LoadDomain(Options options)
        {
            var shadow = new AssemblyShadow();
            var dependences = new[] { "Miletia.Common.dll", "Miletia.Common.Windows.dll" };
            var serviceExamplePlugin = shadow.Create<InstallScreenExec>(options.Path, dependences);
            serviceExamplePlugin.Start(options.ParentPid);
        }

        /// <summary>
        /// This copies the exe, its config, CommandLine.dll, two Miletia DLLs and log4net into
        /// ApplicationData\ProductName, deleting each old copy first. All copies finish before
        /// Process.Start, so the copy starts next to its libraries. Any I/O error is logged as
        /// fatal and rethrown.
        /// </summary>
        private static void StartShadow()
        {
            try
            {
                var shadowFileInfo = new FileInfo(AssemblyCopyFullPath);

                if (shadowFileInfo.Directory != null && !shadowFileInfo.Directory.Exists)
                    shadowFileInfo.Directory.Create();
                 
                if (File.Exists(shadowFileInfo.FullName))
                    File.Delete(shadowFileInfo.FullName);

                File.Copy(AssemblyOriginalFullPath, shadowFileInfo.FullName);

                var folderPathlogs = Path.Combine( FolderPathAppData,OemConfiguration.ProductName);

                var configFilePath = AssemblyOriginalFullPath + ".config";
                var configFilePathShadowPath = shadowFileInfo.FullName + ".config";
                if (File.Exists(configFilePathShadowPath))
                    File.Delete(configFilePathShadowPath);
                File.Copy(configFilePath, configFilePathShadowPath);

                //copy options dll
                var commandLineDllPath = Path.Combine(AssemblyCurrentDirectory, "CommandLine.dll");
                var commandLineDllFilePathShadow = Path.Combine(folderPathlogs, "CommandLine.dll");
                if (File.Exists(commandLineDllFilePathShadow))
                    File.Delete(commandLineDllFilePathShadow);
                File.Copy(commandLineDllPath, commandLineDllFilePathShadow);

                //copy Miletia.Common.dll
                var miletiaCommonDllPath = Path.Combine(AssemblyCurrentDirectory, "Miletia.Common.dll");
                var miletiaCommonDllPathShadow = Path.Combine(folderPathlogs, "Miletia.Common.dll");
                if (File.Exists(miletiaCommonDllPathShadow))
                    File.Delete(miletiaCommonDllPathShadow);
                File.Copy(miletiaCommonDllPath, miletiaCommonDllPathShadow);

                var miletiaCommonWDllPath = Path.Combine(AssemblyCurrentDirectory, "Miletia.Common.Windows.dll");
                var miletiaCommonWDllPathShadow = Path.Combine(folderPathlogs, "Miletia.Common.Windows.dll");
                if (File.Exists(miletiaCommonWDllPathShadow))
                    File.Delete(miletiaCommonWDllPathShadow);
                File.Copy(miletiaCommonWDllPath, miletiaCommonWDllPathShadow);

                //copy log4net.dll and log4net.config, which Main configures the logs from
                foreach (var name in new[] { "log4net.dll", "log4net.config" })
                {
                    var pathShadow = Path.Combine(folderPathlogs, name);
                    if (File.Exists(pathShadow))
                        File.Delete(pathShadow);
                    File.Copy(Path.Combine(AssemblyCurrentDirectory, name), pathShadow);
                }

                // Example: -p "C:\App" -i 1234 -s. The child then skips PID 1234 when it looks for
                // duplicates.
                var arguments = string.Format("-p \"{0}\" -i {1} -s", AssemblyCurrentDirectory, Process.GetCurrentProcess().Id);
                Process.Start(shadowFileInfo.FullName, arguments);
            }
            catch (Exception exc)
            {
                Logger.GetLogger().Fatal(exc);
                throw;
            }

            #endregion
        }

        /// <summary>
        /// Parse errors return exit code 1, with help text wrapped at 80 columns.
        /// </summary>
        private static int DisplayHelp<T>(ParserResult<T> result)
        {
            var helpText = CommandLine.Text.HelpText.AutoBuild(result, current => CommandLine.Text.HelpText.DefaultParsingErrorsHandler(result, current), 80);

            Console.WriteLine(helpText);

            return 1;
        }

    }
}
