/*
 * Shows a progress screen while command files in a watched script folder are processed, and offers
 * an administrator-only way out through Ctrl+Shift+W. InitializeData counts the files in the
 * folder set by Miletia.Path.Script and hooks a watcher whose delete events lower CurrentCommand
 * and repaint the control. The key handler asks for confirmation, checks that the current user
 * name is among the administrators, then restores explorer.exe as shell, removes the persisted
 * command files and exits the program.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Common.Windows;
using Miletia.InstallScreen.Launcher.Properties;

namespace Miletia.InstallScreen.Launcher.InstallScreen
{
    /// <summary>
    /// Install screen use to watch and debug persitance command if needed.
    /// </summary>
    public class InstallScreen : UserControl
    {
        #region Field(s)

        /// <summary>
        /// Holds designer components, released by Dispose when disposing is true.
        /// </summary>
        private IContainer components;
        private Label lblTitleInfo;
        private Label lblMessageInfo;
        private ProgressBar progBar;

        #endregion

        #region Property(s)

        /// <summary>
        /// Represent the current processed command.
        /// </summary>
        private int CurrentCommand { get; set; }

        /// <summary>
        /// Represent the total command to process.
        /// </summary>
        private int TotalCommand { get; set; }

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Create a new Install screen.
        /// </summary>
        public InstallScreen()
        {
            // Localization must follow InitializeComponent because it writes to labels that only
            // exist once that method has created them.
            InitializeComponent();
            Localization();
        }

        #endregion

        #region Method(s)

        /// <summary>
        /// Intialize all localization.
        /// </summary>
        private void Localization()
        {
            lblTitleInfo.Text = Miletia.Common.Utils.Localization.Instance["InstallScr_Main_TitleInfo"];
            lblMessageInfo.Text = Miletia.Common.Utils.Localization.Instance["InstallScr_Main_MessageInfo"];
        }

        /// <summary>
        /// Initialize data use by install screen.
        /// </summary>
        private void InitializeData()
        {
            try
            {
                
                // Init File watcher
                Logger.GetLogger(this).Debug("init File watcher");
                FileSystemWatcher fileWatcher = new FileSystemWatcher();
                DirectoryInfo parent = new DirectoryInfo(Miletia.Common.Utils.Utils.SetCurrentDirectoryFromAssembly()).Parent;
                string p = parent.FullName;
                // The folder comes from the application settings; both the watcher and the file
                // count below use it.
                string pathToWatch = ConfigurationManager.AppSettings.Get("Miletia.Path.Script");
                Logger.GetLogger(this).Debug("Path to watch => " + pathToWatch);
                fileWatcher.Path = pathToWatch;
                fileWatcher.NotifyFilter = NotifyFilters.FileName
                                           | NotifyFilters.DirectoryName
                                           | NotifyFilters.LastWrite
                                           | NotifyFilters.LastAccess;
                
                fileWatcher.Filter = "*.xml";
                // Only Deleted is subscribed, so OnChanged runs when a file matching *.xml is
                // removed from the folder.
                fileWatcher.Deleted += OnChanged;
                fileWatcher.EnableRaisingEvents = true;

                // Init cpt
                Logger.GetLogger(this).Debug("Init cpt");
                DirectoryInfo dir = new DirectoryInfo(pathToWatch);
                // A missing folder is created so GetFiles below returns an empty list instead of
                // throwing.
                if (!dir.Exists)
                {
                    dir.Create();
                }
                FileInfo[] existingFiles = dir.GetFiles();
                // Both counters start at the number of files of any extension, not just .xml; with
                // 5 files both are 5, and each deletion then takes CurrentCommand to 4, 3 and so
                // on.
                TotalCommand = existingFiles.Length;
                CurrentCommand = TotalCommand ;
                // Init GUI
                Logger.GetLogger(this).Debug("Init GUI");
            }
            catch (Exception exc)
            {
                // Any failure during setup is only logged, leaving the counters at whatever values
                // they already had.
                Logger.GetLogger(this).Error(exc);
            }
        }
        /// <summary>
        /// Action on file changed on the watching folder
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            Logger.GetLogger(this).Debug("Raise event delete");
            try
            {
                // A deletion lowers the counter by one and repaints; a Changed event only
                // repaints.
                if (e.ChangeType == WatcherChangeTypes.Deleted)
                {
                    CurrentCommand -= 1;
                    Refresh();
                }
                if (e.ChangeType == WatcherChangeTypes.Changed)
                {
                    Refresh(); 
                }

            }
            catch (Exception exc)
            {
                Logger.GetLogger(this).Error(exc);
            }
        }
		
        /// <summary>
        /// Override of ProcessCmdKey methode to catch the cheat mode
        /// </summary>
        /// <param name="msg">Message from the window</param>
        /// <param name="keyData">Key captured</param>
        /// <returns></returns>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                // The Keys value carries modifiers in its high bits: 0x20000 is Control and
                // 0x10000 is Shift, so both must be held.
                int wParam = (int)keyData;
                if ((wParam & 0x00020000) != 0 && (wParam & 0x00010000) != 0)
                {
                    // Masking to the low 16 bits drops the modifiers and leaves the key code,
                    // where 0x57 is W, so the branch fires on Ctrl+Shift+W.
                    wParam = wParam & 0x0000FFFF;
                    
                    if (wParam == 0x57) // W 
                    {

                        // Open file explorer
                        Logger.GetLogger(this).Debug("Maintenance mode called aka cheat mode escape of the death the return 2");

                        // Start confirmation
                        string title = Miletia.Common.Utils.Localization.Instance["InstallScr_Main_MsgBoxTitle"];
                        string message = Miletia.Common.Utils.Localization.Instance["InstallScr_Main_MsgBoxMessage"];

                        // The error texts are only shown when the user is not found among the
                        // administrators.
                        string titleError = Miletia.Common.Utils.Localization.Instance["InstallScr_Main_MsgBoxTitleError"];
                        string messageError = Miletia.Common.Utils.Localization.Instance["InstallScr_Main_MsgBoxMessageError"];

                        if (MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                        {
                            // Start Verify current user level
                            bool administrator = false;
                            UtilsWin tempUtilsWin = new UtilsWin();
                            string[] administrators = tempUtilsWin.GetAdministrators();
                            // The user counts as an administrator only if Environment.UserName
                            // equals one of the returned names exactly, as a case-sensitive
                            // comparison.
                            foreach(var admin in administrators) {
                                if(admin == Environment.UserName) {
                                    administrator = true;
                                    break;
                                }
                            }
                            // The steps run in order: shell reset to explorer.exe, command files
                            // deleted, shell started, and exit last so everything before it has
                            // run.
                            if (administrator) // if current user is administrator then start annexe GUI & activate ESC key
                            {
                            	// Set the shell by default
                                UtilsShell.SetShellValue("explorer.exe");
                            	// Delete persistancefiles
                            	DeletePersistanceConfigFiles();
                            	// Set the tamper proof shell 
                                UtilsShell.StartCurrentShell();
                                // Call the esc key
                                Program.ExitApplication();
                            }
                            else // Message and cancel all actions
                            {
                                MessageBox.Show(messageError, titleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }					
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
            // The base handler runs on every path, including after the maintenance sequence and
            // after a logged error, so the key still passes on.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Delete files used to store commands to execute
        /// </summary>
        private void DeletePersistanceConfigFiles()
        {
            AgentConfiguration agentConfiguration = AgentConfiguration.LoadConfiguration();
            if (agentConfiguration.ManagerHandlerURL.Host != "localhost" && agentConfiguration.ManagerHandlerURL.Host != "127.0.0.1")
            {
                string origParamPath = agentConfiguration.ParamPath;
                // A path that does not exist as given is retried relative to the current
                // directory; if neither exists, nothing is deleted.
                if (!Directory.Exists(origParamPath))
                    origParamPath = Path.Combine(Environment.CurrentDirectory, origParamPath);
                if (Directory.Exists(origParamPath))
                    foreach (var origFile in Directory.GetFiles(origParamPath))
                    {
                        // Only files directly in the folder are removed; subfolders and the folder
                        // itself remain.
                        File.Delete(origFile);
                    }
            }
            else
            {
                Debug.WriteLine("Localhost !!!");
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components stays null unless the designer created a container, so it is checked
            // before disposing.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize the controls of the install screen.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(InstallScreen));
            lblTitleInfo = new Label();
            lblMessageInfo = new Label();
            progBar = new ProgressBar();
            SuspendLayout();
            // 
            // lblTitleInfo
            // 
            resources.ApplyResources(lblTitleInfo, "lblTitleInfo");
            lblTitleInfo.BackColor = Color.Transparent;
            lblTitleInfo.ForeColor = Color.White;
            lblTitleInfo.MaximumSize = new Size(400, 0);
            lblTitleInfo.Name = "lblTitleInfo";
            // 
            // lblMessageInfo
            // 
            resources.ApplyResources(lblMessageInfo, "lblMessageInfo");
            lblMessageInfo.BackColor = Color.Transparent;
            lblMessageInfo.ForeColor = Color.White;
            lblMessageInfo.Name = "lblMessageInfo";
            // 
            // progBar
            // 
            resources.ApplyResources(progBar, "progBar");
            progBar.Name = "progBar";
            progBar.Style = ProgressBarStyle.Marquee;
            // 
            // InstallScreen
            // 
            resources.ApplyResources(this, "$this");
            BackgroundImage = Resources.ihm_persistance;
            BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(lblMessageInfo);
            Controls.Add(lblTitleInfo);
            Controls.Add(progBar);
            Cursor = Cursors.WaitCursor;
            Name = "InstallScreen";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }

}
