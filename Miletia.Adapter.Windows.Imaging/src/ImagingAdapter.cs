using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Miletia.Adapter.Windows.Imaging.Configuration;
using Miletia.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Communication;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Imaging;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Models.Imaging;

namespace Miletia.Adapter.Windows.Imaging
{
    [Guid("f39d94ac-9a8f-3584-96b3-81c86804abff")]
    public abstract partial class ImagingAdapter : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        protected const string CONFIGURATION_FILE_NAME = "imaging.xml";  //Configuration file for wpimg used to share data beetween service and wpimg (gather data from INF file and save data inside)
        protected const string CONFIGURATION_FILE_NAME_TEMPLATE = "imaging_template.xml";  //Configuration file template to initialize for wpimg (get data from service and put data inside the file)

        /// <summary>
        /// Relative name here; the constructor turns it into a path under the parent of the current
        /// directory.
        /// </summary>
        protected static string IMAGING_TOOLS_PATH = "Linux";
        /// <summary>
        /// System drive
        /// </summary>
        protected static readonly string SYSTEM_DRIVE = GetSystemDrive();

        /// <summary>
        /// wpimg final destination path (from a iPXE boot for exemple)
        /// </summary>
        protected static readonly string IMAGING_TOOLS_FINAL_PATH = Path.Combine(SYSTEM_DRIVE, "wpimg");

        protected abstract string OsName { get; }

        protected abstract IModel Clone(ImagingCommand command);

        protected abstract IModel Restore(ImagingCommand command);

        protected abstract IModel Reset(ImagingCommand command);

        /// <summary>
        /// Maps the mode onto the words the boot-time tool reads: backup, reset or restore.
        /// </summary>
        private ImagingConfiguration Configuration { get; set; }

        public IExecutor AgentService { get; private set; }

        protected ImagingAdapter(IExecutor agentService)
        {
            AgentService = agentService;

            //We need to add the path the bin folder, as it could be not the directory inside the automagic service is running
            var currentDir = new DirectoryInfo(Environment.CurrentDirectory);

            if (currentDir.Parent != null)
            {
                // IMAGING_TOOLS_PATH is static, so every new instance prefixes it again with the
                // parent of the current directory; the path is only correct after the first
                // construction.
                IMAGING_TOOLS_PATH = Path.Combine(currentDir.Parent.FullName, IMAGING_TOOLS_PATH);
            }

            Logger.GetLogger(this).Debug("Imaging tools path is : {0}", IMAGING_TOOLS_PATH);
        }

        public bool IsAvailable()
        {
            // Always say that it is true
            return true;
        }

        /// <summary>
        /// Write a document inside a file
        /// </summary>
        /// <param name="fileName">File Name</param>
        /// <param name="doc">Document</param>
        /// <returns>TRUE if operation was succeed</returns>
        private bool WriteFile(string fileName, string doc)
        {
            // Returns false and logs instead of throwing when the folder is missing or the file
            // cannot be written.
            var success = false;

            try
            {
                using (var sw = new StreamWriter(fileName, false))
                {
                    sw.Write(doc);
                    sw.Close();
                    success = true;
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
            }

            return success;
        }

        /// <summary>
        /// Initialize the configuration file
        /// </summary>
        /// <param name="command">Command</param>
        /// <returns>TRUE if operation was succeed</returns>
        private bool InitializeConfigurationFile(ImagingCommand command)
        {
            var success = false;
            var model = command.Model;

            Logger.GetLogger(this).Debug("Initialize imaging configuration file");

            //Getting template file content
            string doc = string.Empty;

            // ReadFile appends to doc, so it must start empty; when the template is missing or
            // unreadable nothing is written and false is returned.
            if (ReadFile(ref doc))
            {
                //Remplace {wp_os} by os name
                doc = doc.Replace("{wp_os}", OsName);

                // Replace {wp_sourceserver} by source
                doc = doc.Replace("{wp_sourceserver}", "SMB"); // Always SMB for now

                // Replace {wp_mode} by backup, restore or reset
                string mode = string.Empty;
                // An ImageMode outside these three leaves mode empty, so {wp_mode} is replaced
                // with an empty string rather than failing.
                switch (model.ImageMode)
                {
                    case ImageMode.CLONE:
                        mode = "backup";
                        break;
                    case ImageMode.RESET:
                        mode = "reset";
                        break;
                    case ImageMode.RESTORE:
                        mode = "restore";
                        break;
                }

                // Replace substitutes every occurrence of a placeholder; a null model value
                // removes the placeholder instead of throwing.
                doc = doc.Replace("{wp_mode}", mode);

                // Replace {wp_ipserver}
                doc = doc.Replace("{wp_ipserver}", model.ServerUrl);

                // Replace {wp_portserver}
                doc = doc.Replace("{wp_portserver}", model.ServerPort);

                // Replace {wp_userserver}
                doc = doc.Replace("{wp_userserver}", model.ServerUser);

                // Replace {wp_passwordserver}
                doc = doc.Replace("{wp_passwordserver}", model.ServerPassword);

                // Replace {wp_imagepathserver}
                doc = doc.Replace("{wp_imagepathserver}", model.ServerPath);

                // Replace {wp_imagename}
                doc = doc.Replace("{wp_imagename}", model.ImageName);

                //Write the result file
                if (WriteFile(Path.Combine(IMAGING_TOOLS_FINAL_PATH, CONFIGURATION_FILE_NAME), doc))
                {
                    success = true;
                }
            }

            Logger.GetLogger(this).Debug("End imaging configuration file result : {0}", success);

            return success;
        }

        /// <summary>
        /// reboot
        /// </summary>
        /// <returns>TRUE if operation was succeed</returns>
        private bool Reboot()
        {
            Logger.GetLogger(this).Debug("Execute reboot command");
            var agent = AgentService;
            var command = new PowerManagementCommand();
            command.Model = new PowerManagementModel()
            {
                ShutDown = ShutDown.REBOOT
            };

            var result = agent.ExecuteCommand(command);

            // Success means only that the response is not an IModelError; a null response also
            // counts as success.
            return !(result.ResponseValue is IModelError);
        }

        /// <summary>
        /// Check if the filed needed by imaging tools exist or no
        /// </summary>
        /// <returns>TRUE if all files needed are present</returns>
        private bool CheckImagingToolsFilesExist()
        {
            // Only boot.wim is checked; its presence is taken to mean the whole toolset is in
            // place.
            var isAvailable = File.Exists(Path.Combine(IMAGING_TOOLS_FINAL_PATH, Path.Combine("sources", "boot.wim")));

            if (isAvailable)
            {
                Logger.GetLogger().Info("Imaging tools files was found");
            }
            else
            {
                Logger.GetLogger().Warn("Imaging tools files was not in the directory {0}", Path.Combine(IMAGING_TOOLS_FINAL_PATH, Path.Combine("sources", "boot.wim")));
            }

            return isAvailable;
        }

        /// <summary>
        /// Execute a process
        /// </summary>
        /// <param name="processPath">Process path</param>
        /// <param name="args">args</param>
        /// <returns>TRUE if operation was succeed</returns>
        protected bool ExecuteProcess(string processPath, params string[] args)
        {
            var success = false;

            if (!string.IsNullOrEmpty(processPath))
            {
                var startInfo = new ProcessStartInfo(processPath);

                var argument = new StringBuilder();

                // Each argument is followed by a space and none is quoted, so an argument that
                // contains spaces splits into several.
                if (args != null && args.Length > 0)
                {
                    foreach (var arg in args)
                    {
                        argument.Append(arg);
                        argument.Append(" ");
                    }

                    startInfo.Arguments = argument.ToString();
                }

                Logger.GetLogger().Debug("Execute process : {0} {1}", processPath, startInfo.Arguments);

                try
                {
                    var process = new Process();
                    process.StartInfo = startInfo;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                    // Blocks with no timeout until the child exits, and the exit code is ignored;
                    // success means only that the process started and ended.
                    process.WaitForExit();
                    success = true;
                }
                catch (Exception ex)
                {
                    Logger.GetLogger().Error(ex);
                }
            }
            else
            {
                // Reached only for a null or empty path; the file itself is never checked for
                // existence.
                Logger.GetLogger().Debug("Unable to launch process {0}, path not found", processPath);
            }

            return success;
        }

        /// <summary>
        /// Read file and set the doc
        /// </summary>
        /// <param name="doc">document</param>
        /// <returns>TRUE if the operation was succeed</returns>
        private bool ReadFile(ref string doc)
        {
            var success = false;

            try
            {
                //Reading file content
                var fileToRead = Path.Combine(IMAGING_TOOLS_FINAL_PATH, CONFIGURATION_FILE_NAME_TEMPLATE);

                if (File.Exists(fileToRead))
                {
                    using (var sr = new StreamReader(fileToRead))
                    {
                        // ReadLine drops the original line endings and Environment.NewLine is put
                        // back after every line, including the last.
                        while (!sr.EndOfStream)
                        {
                            doc += sr.ReadLine();
                            doc += Environment.NewLine;
                        }

                        sr.Close();
                    }

                    success = true;
                }
                else
                {
                    Logger.GetLogger(this).Error("{0} not found", fileToRead);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }

            return success;
        }

        /// <summary>
        /// Getting the SystemDrive variable
        /// </summary>
        /// <returns>Value of %SystemDrive % variable</returns>
        private static string GetSystemDrive()
        {
            // The lookup uses the name with percent signs around it, as written; when it yields
            // null or empty, the root of the current directory is used instead.
            var result = Environment.GetEnvironmentVariable("%SystemDrive%");

            //If the result is null, assume that the root path of the current executed binary is on the system drive
            if (string.IsNullOrEmpty(result))
            {
                var currentDir = new DirectoryInfo(Environment.CurrentDirectory);
                // Root.FullName ends with a separator, so Path.Combine gives for example
                // "C:\wpimg".
                result = currentDir.Root.FullName;
            }

            return result;
        }
    }
}
