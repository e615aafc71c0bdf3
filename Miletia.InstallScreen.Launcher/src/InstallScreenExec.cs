using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Common.Windows;
using Miletia.InstallScreen.Launcher.AssemblyUtils;

using System;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;

namespace Miletia.InstallScreen.Launcher
{
    /// <summary>
    /// Created by Program.LoadDomain through AssemblyShadow and started with the PID of the
    /// launcher process that made the copy.
    /// </summary>
    public class InstallScreenExec : ShadowHandle
    {
        #region properties

        private int parentPid { get; set; }

        #endregion

        #region public methods
        /// <summary>
        /// The copy has the same process name as the launcher that started it, so pidParent is what
        /// lets IsUniqueInstance skip the launcher instead of killing it.
        /// </summary>
        public void Start(int pidParent)
        {
            parentPid = pidParent;

            string currentAccount = string.Empty;
            var identity = WindowsIdentity.GetCurrent();

            if (identity != null)
            {
                currentAccount = identity.Name;
            }


            Logger.GetLogger().Info("Start Install screen");
            Logger.GetLogger().Debug("Current user is {0}", currentAccount);

            // If another instance remains, this process only logs and returns, and nothing is
            // shown.
            if (IsUniqueInstance(parentPid))
            {
                Logger.GetLogger().Debug("Process is UniqueInstance, can continue");

                if (!WriteFilterActivated())
                {
                    //Create container form
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // The hook is installed before any form appears. The ApplicationExit lambda
                    // holds keyboardUtils, which keeps the hook delegate reachable until it is
                    // released.
                    var keyboardUtils = new KeyboardUtils();
                    keyboardUtils.KeyboardHook();
                    Application.ApplicationExit += (s, e) => keyboardUtils.ReleaseKeyboardHook();

                    // Fullscreen form on every screen
                    FrmContainer primaryScreenWindow = null;
                    // Each monitor gets its own form, shown modelessly. Only the primary screen's
                    // form is passed to Application.Run, and that form owns the message loop.
                    foreach (var screen in Screen.AllScreens)
                    {
                        var windowInstallScreen = new FrmContainer();
                        windowInstallScreen.Left = screen.Bounds.Left;
                        windowInstallScreen.Top = screen.Bounds.Top;
                        if (screen == Screen.PrimaryScreen)
                        {
                            primaryScreenWindow = windowInstallScreen;
                        }
                        ShowForm(windowInstallScreen, screen);
                    }

                    Application.Run(primaryScreenWindow);
                }
                else
                {
                    Logger.GetLogger().Debug("Set the original shell and kill install screen");
                    // The current shell value is read first and written back last, so the setting
                    // is unchanged once the saved shell has been started.
                    var currentShell = UtilsShell.GetShellValue();
                    UtilsShell.ApplySavedShell("");
                    UtilsShell.StartCurrentShell();
                    UtilsShell.SetShellValue(currentShell);
                }
            }
            Logger.GetLogger().Debug("Stop Install screen");

        }

        #endregion

        #region private methods
        private static void ShowForm(Form form, Screen screen)
        {
            form.FormBorderStyle = FormBorderStyle.None;
            form.Left = screen.Bounds.Width;
            form.Top = screen.Bounds.Height;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = screen.Bounds.Location;

            form.WindowState = FormWindowState.Maximized;

            form.Show();
        }

        /// <summary>
        /// This returns true only when, after handling duplicates, exactly one process with this
        /// name is left. The parent launcher is never killed. Every other same-name process except
        /// this one is killed, whether it started earlier or later.
        /// </summary>
        private static bool IsUniqueInstance(int parentPid)
        {
            Logger.GetLogger().Debug("Check if IsUniqueInstance");
            var isUniqueInstance = false;
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();

            Logger.GetLogger().Debug("Current Process Name: {0}", currentProcess.ProcessName);

            var processList = System.Diagnostics.Process.GetProcessesByName(currentProcess.ProcessName);

            /* si tableau de processus vide alors retourne false */
            if (processList.Length == 0)
            {
                Logger.GetLogger().Debug("Error during starting InstallScreen.");
            }
            /* sinon si on a un seul processus ouvert alors on retourne true */
            else if (processList.Length == 1)
            {
                Logger.GetLogger().Debug("Found only 1 process, ok.");
                isUniqueInstance = true;
            }
            /* sinon, on entre dans le else, et forcément processList.Length > 1  */
            else
            {
                Logger.GetLogger().Debug("Found multiple instances ({0}), check session", processList.Length);


                var nbInstance = processList.Length;
                try
                {
                    foreach (var process in processList)
                    {
                        Logger.GetLogger().Debug("Process.ProcessName: {0}", process.ProcessName);
                        Logger.GetLogger().Debug("process.Id: {0}", process.Id);
                        Logger.GetLogger().Debug("parentPid: {0}", parentPid);
                        Logger.GetLogger().Debug("currentProcess.Id: {0}", currentProcess.Id);
                        Logger.GetLogger().Debug("currentProcess.StartTime: {0}", currentProcess.StartTime);
                        Logger.GetLogger().Debug("process.StartTime: {0}", process.StartTime);

                        if (process.Id == parentPid)
                        {
                            Logger.GetLogger().Debug("############ process.Id == parentPid ############");
                            nbInstance -= 1;
                            continue;
                        }

                        if (currentProcess.StartTime < process.StartTime)
                        {
                            if (!process.HasExited)
                            {
                                process.Kill();
                                nbInstance -= 1;
                                Logger.GetLogger().Debug("Kill other process because it was launched after this");
                            }
                            continue;
                        }

                        // Older instances are also killed, so this process always takes over. Only
                        // its own entry reaches the final log line.
                        if (currentProcess.Id != process.Id)
                        {
                            if (!process.HasExited)
                            {
                                process.Kill();
                                nbInstance -= 1;
                                Logger.GetLogger().Debug("Kill other process with PID: {0}", process.Id);
                            }
                            continue;
                        }

                        Logger.GetLogger().Debug("Else case");
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetLogger().Error(ex);
                    nbInstance = 0;
                }

                // This waits for the killed processes and the exiting launcher before counting
                // again. The result depends only on this new count, which must be exactly 1. A
                // launcher that is still running makes the count 2, and the answer is false.
                System.Threading.Thread.Sleep(3000);
                processList = System.Diagnostics.Process.GetProcessesByName(currentProcess.ProcessName);
                Logger.GetLogger().Debug("After all, get again the list of processes, number of this process: {0}", processList.Length);

                nbInstance = processList.Length;
                Logger.GetLogger().Debug("Nb instance find: {0}", nbInstance);

                if (nbInstance == 1)
                {
                    isUniqueInstance = true;
                }
            }

            Logger.GetLogger().Debug("IsUniqueInstance = {0}", isUniqueInstance);
            return isUniqueInstance;
        }


        private static System.Diagnostics.Process GetParentProcess(System.Diagnostics.Process process)
        {
            System.Diagnostics.Process parent = null;

            try
            {
                var processId = process.Id;
                var query = string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", processId);

                var search = new ManagementObjectSearcher("root\\CIMV2", query);

                var results = search.Get().GetEnumerator();
                if (!results.MoveNext())
                    throw new Exception("Huh?");

                parent = System.Diagnostics.Process.GetProcessById((int)((uint)results.Current["ParentProcessId"]));
            }
            catch (ArgumentException ex)
            {
                Logger.GetLogger().Error(ex);
            }

            return parent;
        }

        /// <summary>
        /// The write filter counts as active only if the file MileTiaWfActivated exists two levels
        /// above the folder returned by SetCurrentDirectoryFromAssembly. For example, C:\A\B\C is
        /// checked as C:\A\MileTiaWfActivated. Any error counts as not active, so the lock screen
        /// is shown.
        /// </summary>
        private static bool WriteFilterActivated()
        {
            Logger.GetLogger().Debug("Begin WriteFilterActivated");

            var wfInstalled = false;

            try
            {
                var directoryConfiguration = new DirectoryInfo(Utils.SetCurrentDirectoryFromAssembly());

                if (directoryConfiguration.Parent != null && directoryConfiguration.Parent.Parent != null)
                {
                    var fileFullPathWpSessionLaunched = Path.Combine(directoryConfiguration.Parent.Parent.FullName, "MileTiaWfActivated"); 

                    Logger.GetLogger().Debug("Path to file WF: {0}", fileFullPathWpSessionLaunched);

                    if (File.Exists(fileFullPathWpSessionLaunched))
                    {
                        wfInstalled = true;
                    }
                    else
                    {
                        Logger.GetLogger().Debug("File WF not exist");
                    }
                }
                else
                {
                    Logger.GetLogger().Warn("Directory for file MileTiaWfActivated not founded");
                }
            }
            catch (Exception exc)
            {
                Logger.GetLogger().Error(exc);
            }

            Logger.GetLogger().Debug("End WriteFilterActivated, has wf activated: {0}", wfInstalled);

            return wfInstalled;
        }
        #endregion
    }
}
