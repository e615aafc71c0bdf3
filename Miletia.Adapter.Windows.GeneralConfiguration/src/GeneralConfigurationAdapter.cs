/*
 * Carries out general configuration commands for the agent on Windows: power actions, file
 * archiving and upload, file and package deployment, a VNC proxy, an Active Directory lookup and
 * remote-service discovery. Do picks a private handler from the command's type GUID. Each handler
 * returns either a result model or a ModelError and does not throw for the failures it handles.
 * Package deployment chains several steps: download, info-file parsing, system requirement checks,
 * extraction, pre, main and post scripts, clearance and an optional reboot. Each step passes the
 * previous IModel on and stops once it becomes a ModelError. Nested work such as scripts, reboots
 * and transfers goes back through the AgentService executor, while OS and drive facts come from
 * the injected ISystemAdapter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Miletia.Adapter.Windows.GeneralConfiguration.Miscellaneous;
using Miletia.Common.Command;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Models;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Adapter;
using Miletia.Common.Utils;
using Miletia.Common.Agent;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Utils.PackageDeployment;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using Miletia.Common.Windows;
using System.DirectoryServices;
using System.Text;
using System.Management;
using Miletia.Common.Models.Inventory;
using System.Security.Cryptography;

namespace Miletia.Adapter.Windows.GeneralConfiguration
{
    /// <summary>
    /// All command handling goes through Do, and GetConfiguration offers the two queries this
    /// adapter can answer without input: remote services and Active Directory information.
    /// </summary>
    [Guid("BA2BA5F8-238D-44F3-93A1-6AA6A1298924")]
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
    public class GeneralConfigurationAdapter : IAdapterConfiguration
    {
		/// <summary>
		/// The requirement checks read the device only through this adapter: OS name, 64-bit flag,
		/// and drive size or free space.
		/// </summary>
		private readonly ISystemAdapter _systemAdapter;
        /// <summary>
        /// Carries out the VNC proxy steps; only the start and stop handlers use it.
        /// </summary>
        private readonly IVncManager _vncManager;
		private readonly ILogger _logger;

		/// <summary>
		/// Host executor. Nested commands such as scripts and reboots, agent configuration, file
		/// transfers, agent info and the CanReboot gate all come through it. It is set once in the
		/// constructor.
		/// </summary>
		public IExecutor AgentService { get; private set; }

		/// <summary>
		/// Wires the concrete VncManager and SystemAdapter, so the class works with no other setup.
		/// </summary>
		public GeneralConfigurationAdapter(IExecutor agentService)
			: this(agentService, new VncManager(), new Miscellaneous.SystemAdapter())
		{
        }

		/// <summary>
		/// Lets a subclass supply its own IVncManager and ISystemAdapter. No argument is checked
		/// for null, so a null one fails only when a handler that uses it runs.
		/// </summary>
		protected GeneralConfigurationAdapter(IExecutor agentService, IVncManager vncManager, ISystemAdapter systemAdapter)
		{
            _logger = Logger.GetLogger(this);
            AgentService = agentService;
            _vncManager = vncManager;
            _systemAdapter = systemAdapter;
        }

		/// <summary>
		/// Always reports the adapter as usable; no platform probe is made here.
		/// </summary>
		public bool IsAvailable()
        {
			return true;
		}
		
		/// <summary>
		/// Dispatches on the runtime type's GUID, which .NET takes from a Guid attribute on the
		/// command class when one is present. The GUID text is upper-cased, so a case label matches
		/// only if its constant is written in upper case. Unknown types yield error 6295553 and a
		/// null command yields 6295554; neither case throws.
		/// </summary>
		public IModel Do(ICommand<IModelCommand> command)
		{
			IModel resultat = null;
			if (command != null)
			{
				switch (command.GetType().GUID.ToString().ToUpper())
				{
					case PowerManagementCommand.GUID:
						resultat = PowerManagement(command as PowerManagementCommand);
						break;		
					case FileArchiveCommand.GUID:
						resultat = FileArchive(command as FileArchiveCommand);
						break;
                    case FileDeployCommand.GUID:
						resultat = FileDeploy((FileDeployCommand)command);
						break;
                    case PackageDeployCommand.GUID:
						resultat = PackageDeploy((PackageDeployCommand)command);
						break;
                    case VncProxyCommand.GUID:
                        resultat = VncProxy((VncProxyCommand)command);
                        break;
                    case ActiveDirectoryInformationCommand.GUID:
                        // The Active Directory and remote-services requests need no input, so the
                        // command object is not passed on.
                        resultat = GetAdMachinePath();
                        break;
                    case RemoteServicesCommand.GUID:
						resultat = GetRemoteServices();
						break;
					default:
						resultat = new ModelError
						{
							MessageNumber = 6295553,
							Message = "The command passed in parameters is not supported by GeneralConfigurationAdapter"
						};
						Logger.GetLogger(this).Error(resultat.Message);
						break;
				}
			}
			else
			{
				resultat = new ModelError()
				{
					MessageNumber = 6295554,
					Message = "The command passed in parameters is null"
				};
				Logger.GetLogger(this).Error(resultat.Message);
			}

			return resultat;
		}

		/// <summary>
		/// Runs download, then processing, then an optional reboot, and each stage runs only if the
		/// previous one did not produce a ModelError. After a reboot request the caller gets the
		/// power command's response instead of the deploy model.
		/// </summary>
		private IModel PackageDeploy(PackageDeployCommand command)
        {
			IModel result = null;
			var deployPackage = command.Model;
			result = DownloadPackage(command);
            
            if (!(result is ModelError))
            {
                result = ProcessPackage(deployPackage);
            }

            // Reboot is copied from the info file only when extraction and every script finished
            // without turning result into an error, so a failed script never triggers the reboot.
            if (result is PackageDeployModel && ((PackageDeployModel) result).Reboot)
            {
                var displayNotification = ((PackageDeployModel)result).Notification;
                result = RebootDevice(deployPackage, displayNotification);
            }

            return result;
        }

        /// <summary>
        /// Builds a Reboot power command and sends it through the executor rather than rebooting
        /// directly. If the executor returns null, the passed-in model is returned unchanged.
        /// Otherwise the response's ResponseValue replaces it, and an error response is logged.
        /// </summary>
        private IModel RebootDevice(IModel model, bool needNotification)
        {
            var commandPower = new PowerManagementCommand();
            commandPower.Model = new PowerManagementModel() {ShutDown = ShutDown.Reboot};

            // The notification is attached only when ProcessPackage set Notification, which
            // requires both Reboot and RebootWarn in the info file. Without it the reboot command
            // carries no message.
            if (needNotification)
            {
                Logger.GetLogger(this).Debug("A notification will be displayed about the reboot command");
                commandPower.Notification = new Miletia.Common.Notification.NotificationMessage();
                commandPower.Notification.Title = Localization.Instance["Agent_Notification_TitleContent"];
                commandPower.Notification.Type = Miletia.Common.Notification.NotificationType.Information;
                commandPower.Notification.DisplayTime = 60;
                commandPower.Notification.Message = Localization.Instance["Agent_Notification_MessageContentReboot"];
            }

            var resultPower = AgentService.ExecuteCommand(commandPower);
            if (resultPower != null)
            {
                model = resultPower.ResponseValue;
            }

            if (model is ModelError)
            {
                Logger.GetLogger(this).Error(((ModelError)model).Message);
            }
            return model;
        }

        /// <summary>
        /// Cleans up the extraction folder after the scripts. With UseTemp the system temp folder
        /// is targeted and isNewDirectory is forced false, so the temp folder itself is never
        /// removed; only the package's own clearance runs on it. The whole tree is deleted only
        /// when RemoveContentAndDir is set and ExtractPackage had to create the folder; otherwise
        /// package.ClearencePackage handles it. Any exception becomes error 17829927.
        /// </summary>
        private IModel DoClearance(IModel model, PackageDeployement packageDeployement, bool isNewDirectory, Package package)
        {
            var targetDir = "";
            IModel result = model;
            try
            {
                if (packageDeployement.TargetDirectory.EnableClearance || model is ModelError)
                {
                    if (packageDeployement.TargetDirectory.UseTemp)
                    {
                        isNewDirectory = false;
                        targetDir = Path.GetTempPath();
                    }
                    else
                    {
                        targetDir = packageDeployement.TargetDirectory.TargetDir;
                    }

                    if(packageDeployement.TargetDirectory.RemoveContentAndDir && isNewDirectory)
                    {
                        Directory.Delete(targetDir, true);
                    }
                    else
                    {
                        package.ClearencePackage(targetDir);
                    }
                }
            }
            catch (Exception e)
            {
                result = new ModelError { MessageNumber = 17829927, Message = e.Message};
                Logger.GetLogger(this).Error(result.Message);
            }
            return result;
        }

        /// <summary>
        /// Runs the pre-install, main and post-install files in that order, each in its own try, so
        /// a failure in one does not stop the next. Each script's response is stored on the model.
        /// When several fail, the error of the last one is returned. Pre and post scripts get a
        /// fixed 120000 ms (two minutes) and no parameters.
        /// </summary>
        private IModel RunScripts(PackageDeployModel deployPackage, PackageDeployement packageDeployement, string path)
        {
            IModel result = deployPackage;
            try
            {
                deployPackage.PreInstallScriptResult = RunPackageFiles(packageDeployement.PreInstallerFile, packageDeployement.SourceDirectoryPath, path, packageDeployement.IsServiceSession, null, "PreInstaller", 120000);
            }
            catch (Exception e)
            {
                result = new ModelError { MessageNumber = 17829911, Message = e.Message };
                Logger.GetLogger(this).Error(result.Message);
            }

            try
            {
                // TimeOut is in minutes: a value of 5 gives 5*60*1000 = 300000 ms. The int product
                // overflows for values above 35791 minutes.
                deployPackage.MainScriptResult = RunPackageFiles(packageDeployement.FileToRunPath, packageDeployement.SourceDirectoryPath, path, packageDeployement.IsServiceSession, packageDeployement.Parameters, "FileToRun",
                    packageDeployement.TimeOut*60*1000);
            }
            catch (Exception e)
            {
                result = new ModelError { MessageNumber = 17829912, Message = e.Message };
                Logger.GetLogger(this).Error(result.Message);
            }

            try
            {
                deployPackage.PostInstallScriptResult = RunPackageFiles(packageDeployement.ValidationScriptPath, packageDeployement.SourceDirectoryPath, path, packageDeployement.IsServiceSession, null, "PostInstaller", 120000);
            }
            catch (Exception e)
            {
                result = new ModelError { MessageNumber = 17829913, Message = e.Message };
                Logger.GetLogger(this).Error(result.Message);
            }

            return result;
        }

        /// <summary>
        /// Downloads the package archive into the agent's local folder. TargetPath is set to
        /// LocalFolderPath combined with the package Name before the transfer, because the transfer
        /// reads it from the command's model. If the transfer returns an IModelTransfer, its
        /// TargetPath wins; otherwise the planned path stays.
        /// </summary>
        private IModel DownloadPackage(PackageDeployCommand command)
        {
            var deployPackage = command.Model;
            IModel result = null;

            if (command.Model != null)
            {
                try
                {
                    // Without agent configuration there is no local folder to download into, so
                    // the step ends with error 6295559.
                    if (AgentService.AgentConfiguration != null)
                    {
                        deployPackage.TargetPath = Path.Combine(AgentService.AgentConfiguration.LocalFolderPath, deployPackage.Name);
                        result = AgentService.AdapterTransfer.DownloadFile(command);
                        deployPackage.TargetPath = (result as IModelTransfer)?.TargetPath ?? deployPackage.TargetPath;
                    }
                    else
                    {
                        result = new ModelError()
                        {
                            MessageNumber = 6295559,
                            Message = "AgentConfiguration is null"
                        };
                    }
                }
                catch (DirectoryNotFoundException e)
                {
                    Logger.GetLogger(this).Error(e);
                    result = new ModelError
                    {
                        MessageNumber = 6295560,
                        Message = e.Message
                    };
                }
                catch (Exception e)
                {
                    Logger.GetLogger(this).Error(e);
                    Logger.GetLogger(this).Error("Error during downloading file");
                    result = new ModelError
                    {
                        MessageNumber = 6295561,
                        Message = "Error during download file"
                    };
                }
            }
            else
            {
                result = new ModelError
                {
                    MessageNumber = 6295562,
                    Message = "Model of PackageDeployCommand is null"
                };
                Logger.GetLogger(this).Error(result.Message);
            }

            // On any error a partly written archive is removed. A failed delete is only logged, so
            // the original error is still returned.
            if (result is IModelError && deployPackage != null)
            {
                Logger.GetLogger(this).Debug("Error while downloading file, delete it");
                if (deployPackage.TargetPath != null && File.Exists(deployPackage.TargetPath))
                {
                    try
                    {
                        File.Delete(deployPackage.TargetPath);
                    }
                    catch (Exception e)
                    {
                        Logger.GetLogger(this).Warn("Error while deleting file {0}", deployPackage.TargetPath);
                        Logger.GetLogger(this).Warn(e);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Extracts into the temp folder or the expanded TargetDir. A missing folder is an error
        /// (17829921) unless createDirectory is set; in that case isNewDirectory records that
        /// extraction created it, which later allows DoClearance to delete the whole tree. The
        /// archive is removed from the local folder whatever happened, scripts run only while
        /// result is still the deploy model, and clearance follows.
        /// </summary>
        private IModel ExtractPackage(PackageDeployModel model, PackageDeployement packageDeployement, Package package)
        {
            string path = "";
            IModel result = model;
            bool isNewDirectory = false;
            try
            {
                // Environment variables are expanded, so a TargetDir of %ProgramData%\App resolves
                // to the real folder before Directory.Exists is checked.
                path = packageDeployement.TargetDirectory.UseTemp ? Path.GetTempPath() : Environment.ExpandEnvironmentVariables(packageDeployement.TargetDirectory.TargetDir);

                if (!Directory.Exists(path) && packageDeployement.TargetDirectory.createDirectory)
                {
                    isNewDirectory = true;
                }

                Logger.GetLogger(this).Warn($"Package extraction Path :: {path}");
                if (!Directory.Exists(path) && !packageDeployement.TargetDirectory.createDirectory) {
                    result = new ModelError { MessageNumber = 17829921, Message = "directory not exist" };
                }
                else {
                    package.ExtractPackage(path);
                }
            }
            catch (Exception) {
                result = new ModelError { MessageNumber = 17829929, Message = "cannot extract archive" };
                Logger.GetLogger(this).Error(result.Message);
            }
            // Runs even after a failed extraction. If the delete fails, its error replaces result,
            // which also skips the scripts below.
            result = DeletePackageFromRepo(model.TargetPath, package, result);

            if(result is PackageDeployModel deployPackage)
            {
                result = RunScripts(deployPackage, packageDeployement, path);
            }
            // The clearance outcome only reaches the log; this method returns the script result
            // regardless.
            DoClearance(model, packageDeployement, isNewDirectory, package);

            return result;
        }

        /// <summary>
        /// Deletes the downloaded archive through Package.Delete when a file exists at packagePath;
        /// a null or missing path leaves result untouched. A failed delete turns result into error
        /// 17829926, so callers that continue only on a deploy model stop there.
        /// </summary>
        private IModel DeletePackageFromRepo(string packagePath, Package package, IModel result)
        {
            if (packagePath != null && File.Exists(packagePath))
            {
                try
                {
                    Logger.GetLogger(this).Debug(packagePath);
                    package.Delete();
                }
                catch (Exception)
                {
                    result = new ModelError { MessageNumber = 17829926, Message = "cannot delete archive" };
                    Logger.GetLogger(this).Error(result.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Opens the downloaded archive, reads its info file as a JSON PackageDeployement, checks
        /// the requirements and extracts. An empty info file gives error 17829925. A JSON parse
        /// failure is only logged and leaves packageDeployment null, so the requirement check then
        /// throws and the catch reports error 17829928 with the stack trace as its message.
        /// </summary>
        private IModel ProcessPackage(PackageDeployModel model)
        {
            IModel result = model;
            var package = new Package(model.TargetPath);
            var text = package.ExtractInfoFile();
            PackageDeployement packageDeployment = null;

            if (!string.IsNullOrEmpty(text))
            {
                Logger.GetLogger(this).Debug("File info.txt content : {0}", text);
                try
                {
                    packageDeployment = JsonConvert.DeserializeObject<PackageDeployement>(text);
                }
                catch (Exception e)
                {
                    Logger.GetLogger(this).Error("ERREUR sur deserialize");
                    Logger.GetLogger(this).Error(e);
                }
            }
            else
            {
                result = new ModelError { MessageNumber = 17829925, Message = "the INFO.TXT IS NULL" };
                Logger.GetLogger(this).Error(result.Message);
            }

            if (!(result is ModelError))
            {
                try
                {
                    result = CheckSystemRequirements(model, packageDeployment);
                    if (result is ModelError error)
                    {
                        _logger.Error(error.Message);
                        // The archive is removed when the requirements are not met. Result keeps
                        // the requirement error even if that delete fails.
                        DeletePackageFromRepo(model.TargetPath, package, result);
                    }
                }
                catch (Exception e)
                {
                    result = new ModelError { MessageNumber = 17829928, Message = e.StackTrace };
                    Logger.GetLogger(this).Error(result.Message);
                }
            }

            if (!(result is ModelError))
            {
                result = ExtractPackage(model, packageDeployment, package);
            }

            // Reboot and the warning flag reach the model only on success. Notification is true
            // only when both Reboot and RebootWarn are set: Reboot=true with RebootWarn=false
            // gives a reboot with no notice.
            if (result is PackageDeployModel packageDeploy)
            {
                packageDeploy.Reboot = packageDeployment.Reboot;
                packageDeploy.Notification = packageDeployment.Reboot && packageDeployment.RebootWarn;
            }

            return result;
        }

        /// <summary>
        /// Applies the checks in a fixed order (OS, architecture, disk size, disk free space, RAM
        /// free space) and returns the first ModelError; the model comes back only when all of them
        /// pass. The info file's flag maps are converted to enum-keyed dictionaries first.
        /// </summary>
        private IModel CheckSystemRequirements(PackageDeployModel model, PackageDeployement packageDeployment)
        {
            if (CheckOperatingSystem(model, ConvertTargetOs(packageDeployment.TargetOSCheck)) is ModelError error)
            {
                return error;
            }

            if (CheckOsArchitecture(model, ConvertTargetOsArchitecture(packageDeployment.TargetOSArchitecture)) is ModelError architectureError)
            {
                return architectureError;
            }

            if (CheckDiskDriveSize(model, packageDeployment, ConvertFlashDriveStorage(packageDeployment.FlashDriveStorage)) is ModelError diskSizeError)
            {
                return diskSizeError;
            }

            if (CheckDiskDriveFreeSpace(model, packageDeployment) is ModelError diskFreeSpaceError)
            {
                return diskFreeSpaceError;
            }

            if (CheckRamDriveFreeSpace(model, packageDeployment) is ModelError ramFreeSpaceError)
            {
                return ramFreeSpaceError;
            }

            return model;
        }
        /// <summary>
        /// Treats a requirement flag as set when it parses as bool true or as a non-zero int.
        /// "true" and "True" give true, and so do "1" and "-2"; "0", "false", "yes" and null give
        /// false.
        /// </summary>
        private static bool IsRequiredValue(string requirementValue)
        {
            bool valueAsBool;
            int valueAsInt;
            return (bool.TryParse(requirementValue, out valueAsBool) && valueAsBool)
                   || (int.TryParse(requirementValue, out valueAsInt) && Convert.ToBoolean(valueAsInt));
        }
        /// <summary>
        /// Builds one entry for every enum member, looking each one up in the raw map by the
        /// member's name as a string. Members missing from the map, or with a value that is not
        /// required, map to false. For example {"_64": "1"} gives _64=true and every other member
        /// false. A null map throws NullReferenceException.
        /// </summary>
        private static Dictionary<TargetOsArchitecture, bool> ConvertTargetOsArchitecture(Dictionary<object, string> data)
        {
            return Enum.GetValues(typeof(TargetOsArchitecture)).Cast<TargetOsArchitecture>().ToDictionary(x => x,
                x => data.TryGetValue($"{x}", out var requirementValue) && IsRequiredValue(requirementValue));
        }

        /// <summary>
        /// Same conversion for TargetOS. Every member becomes a key, so the indexer lookups in
        /// IsOperatingSystemSupported always find an entry.
        /// </summary>
        private static Dictionary<TargetOS, bool> ConvertTargetOs(Dictionary<object, string> data)
        {
            return Enum.GetValues(typeof(TargetOS)).Cast<TargetOS>().ToDictionary(x => x,
                x => data.TryGetValue($"{x}", out var requirementValue) && IsRequiredValue(requirementValue));
        }

        /// <summary>
        /// Same conversion for the FlashDriveStorage capacities.
        /// </summary>
        private static Dictionary<FlashDriveStorage, bool> ConvertFlashDriveStorage(Dictionary<object, string> data)
        {
            return Enum.GetValues(typeof(FlashDriveStorage)).Cast<FlashDriveStorage>().ToDictionary(x => x,
                x => data.TryGetValue($"{x}", out var requirementValue) && IsRequiredValue(requirementValue));
        }

        /// <summary>
        /// Compares the total size of the chosen drive with the capacity the package asks for.
        /// DiskDrive is a zero-based drive index and 65 is added to get the letter, so 2 becomes
        /// 'C' and the drive is C:\. A drive the system adapter cannot size gives error 17829936.
        /// </summary>
        private IModel CheckDiskDriveSize(PackageDeployModel model, PackageDeployement packageDeployment,
            Dictionary<FlashDriveStorage, bool> requirements)
        {
            var diskDrive = Convert.ToChar(packageDeployment.DiskDrive + 65).ToString();
            var drive = diskDrive + @":\";

            const long KiB = 1024L;
            const long MiB = KiB * 1024L;

            var deviceDriveSpace = _systemAdapter.GetDriveSize(drive);
            if (deviceDriveSpace == null)
            {
                return new ModelError
                {
                    MessageNumber = 17829936,
                    Message = $@"Disk drive {drive} was not detected on the device.",
                   
                    MessageParams = new[] { drive }
                };
            }

            // When no capacity is flagged, the check is skipped as Any. Otherwise the first
            // flagged entry in the dictionary's enumeration order is used, so only one capacity
            // counts even if several are set.
            var requiredCapacity = requirements.All(x => !x.Value) ? FlashDriveStorage.Any : requirements.First(x => x.Value).Key;

            long? requiredDriveSpace = null;
            switch (requiredCapacity)
            {
                case FlashDriveStorage.Gb2:
                    // Binary units: Gb2 is 2*1048576*1024 = 2147483648 bytes, and each case scales
                    // the same way, up to 68719476736 bytes for Gb64.
                    requiredDriveSpace = 2L * MiB * KiB;
                    break;

                case FlashDriveStorage.Gb4:
                    requiredDriveSpace = 4L * MiB * KiB;
                    break;

                case FlashDriveStorage.Gb8:
                    requiredDriveSpace = 8L * MiB * KiB;
                    break;

                case FlashDriveStorage.Gb16:
                    requiredDriveSpace = 16L * MiB * KiB;
                    break;

                case FlashDriveStorage.Gb32:
                    requiredDriveSpace = 32L * MiB * KiB;
                    break;

                case FlashDriveStorage.Gb64:
                    requiredDriveSpace = 64L * MiB * KiB;
                    break;

                case FlashDriveStorage.Any:
                    _logger.Info("Disk drive space doesn't matter.");
                    return model;
                // Reached for any FlashDriveStorage value without a case above; it gives error
                // 17829937.
                default:
                    return new ModelError
                    {
                        MessageNumber = 17829937,
                        Message = $@"Required capacity {requiredCapacity} is not supported.",
                        MessageParams = new[] { $"{requiredCapacity}" }
                    };
            }

            // Equal sizes pass. A Gb4 requirement (4294967296 bytes) against a drive reporting
            // 4000000000 bytes fails, and both sizes are formatted for the message parameters.
            if (requiredDriveSpace <= deviceDriveSpace)
            {
                _logger.Info("Disk drive space meets the requirements.");
                return model;
            }

            var deviceDriveSpaceMessageParam = Miletia.Common.Utils.Utils.FormatSize((decimal)deviceDriveSpace);
            var requiredDriveSpaceMessageParam = Miletia.Common.Utils.Utils.FormatSize((decimal)requiredDriveSpace);

            return new ModelError
            {
                MessageNumber = 17829938,
                Message = $@"Disk drive {drive} has not enough capacity, only {deviceDriveSpaceMessageParam} available on {requiredDriveSpaceMessageParam} required.",
                MessageParams = new[] { drive , deviceDriveSpaceMessageParam, requiredDriveSpaceMessageParam }
            };
        }

        /// <summary>
        /// FreeSpace is in MiB, and zero or a negative value disables the check. The drive letter
        /// follows the same rule as the size check (DiskDrive 3 is D:\), and a missing drive gives
        /// the same error, 17829936. FreeSpace 500 requires 500*1048576 = 524288000 free bytes; an
        /// equal amount passes and less gives 17829939.
        /// </summary>
        private IModel CheckDiskDriveFreeSpace(PackageDeployModel model, PackageDeployement packageDeployment)
        {
            if (packageDeployment.FreeSpace <= 0)
            {
                _logger.Info("Ram drive free space doesn't matter.");
                return model;
            }

            const long mib = 1048576L;
            var diskDrive = Convert.ToChar(packageDeployment.DiskDrive + 65).ToString();
            var drive = diskDrive + @":\";

            var deviceDriveFreeSpace = _systemAdapter.GetDriveFreeSpace(drive);
            if (deviceDriveFreeSpace == null)
            {
                return new ModelError
                {
                    MessageNumber = 17829936,
                    Message = $@"Disk drive {drive} was not detected on the device.",
                    MessageParams = new[] { drive }
                };
            }

            var requiredDriveFreeSpace = packageDeployment.FreeSpace * mib;
            if (requiredDriveFreeSpace <= deviceDriveFreeSpace)
            {
                _logger.Info("Disk drive free space meets the requirements");
                return model;
            }

            var deviceDriveFreeSpaceMessageParam = Miletia.Common.Utils.Utils.FormatSize((decimal)deviceDriveFreeSpace);
            var requiredDriveFreeSpaceMessageParam = Miletia.Common.Utils.Utils.FormatSize(requiredDriveFreeSpace);

            return new ModelError
            {
                MessageNumber = 17829939,
                Message = $@"Disk drive {drive} has not enough free space, only {deviceDriveFreeSpaceMessageParam} available on {requiredDriveFreeSpaceMessageParam} required.",
                MessageParams = new[] { drive, deviceDriveFreeSpaceMessageParam, requiredDriveFreeSpaceMessageParam }
            };
        }

        /// <summary>
        /// Same scheme for a RAM drive: RamDrive is a zero-based letter index, and FreeRamSpace is
        /// a MiB amount checked against that drive's free space. Zero or less skips the check, a
        /// missing drive gives 17829940 and too little space gives 17829941. FreeRamSpace 64 on
        /// RamDrive 25 needs 67108864 free bytes on Z:\.
        /// </summary>
        private IModel CheckRamDriveFreeSpace(PackageDeployModel model, PackageDeployement packageDeployment)
        {
            if (packageDeployment.FreeRamSpace <= 0)
            {
                _logger.Info("Ram drive free space doesn't matter.");
                return model;
            }

            const long mib = 1048576L;
            var ramDrive = Convert.ToChar(packageDeployment.RamDrive + 65).ToString();
            var drive = ramDrive + @":\";
            
            var deviceRamSpace = _systemAdapter.GetDriveFreeSpace(drive);
            if (deviceRamSpace == null)
            {
                return new ModelError
                {
                    MessageNumber = 17829940,
                    Message = $@"Ram drive {drive} was not detected on the device.",
                    MessageParams = new[] { drive }
                };
            }

            var requiredRamSpace = packageDeployment.FreeRamSpace * mib;
            if (requiredRamSpace <= deviceRamSpace)
            {
                _logger.Info("Ram drive free space meets the requirements");
                return model;
            }

            var deviceRamSpaceMessageParam = Miletia.Common.Utils.Utils.FormatSize((decimal)deviceRamSpace);
            var requiredRamSpaceMessageParam = Miletia.Common.Utils.Utils.FormatSize(requiredRamSpace);

            return new ModelError
            {
                MessageNumber = 17829941,
                Message = $@"Ram drive {drive} has not enough free space, only {deviceRamSpaceMessageParam} available on {requiredRamSpaceMessageParam} required.",
                MessageParams = new[] { drive, deviceRamSpaceMessageParam, requiredRamSpaceMessageParam }
            };
        }

        /// <summary>
        /// Takes the first flagged architecture, or Any when none is flagged. A 32-bit package is
        /// refused on a 64-bit OS and a 64-bit package on a 32-bit OS, both with 17829942. The
        /// message parameters give the package bits first, then the device bits. Null inputs throw
        /// ArgumentNullException, which ProcessPackage's catch turns into 17829928.
        /// </summary>
        private IModel CheckOsArchitecture(PackageDeployModel model, Dictionary<TargetOsArchitecture, bool> requirements)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            if (requirements == null)
            {
                throw new ArgumentNullException(nameof(requirements));
            }

            var deviceOsIs64Bits = _systemAdapter.Is64BitOperatingSystem;
            var requiredOsArchitecture = requirements.Any(x => x.Value)
                ? requirements.First(x => x.Value).Key
                : TargetOsArchitecture.Any;

            switch (requiredOsArchitecture)
            {
                case TargetOsArchitecture._32:
                    if (deviceOsIs64Bits)
                    {
                        return new ModelError
                        {
                            MessageNumber = 17829942,
                            Message = @"32 bits package is not compatible with 64 bits OS.",
                            MessageParams = new[] { "32", "64" }
                        };
                    }
                    _logger.Info("OS architecture 32 bits meets the requirements.");
                    return model;
                case TargetOsArchitecture._64:
                    if (!deviceOsIs64Bits)
                    {
                        return new ModelError
                        {
                            MessageNumber = 17829942,
                            Message = @"64 bits package is not compatible with 32 bits OS.",
                            MessageParams = new[] { "64", "32" }
                        };
                    }
                    _logger.Info("OS architecture 64 bits meets the requirements.");
                    return model;
                default:
                    _logger.Info("OS architecture doesn't matter.");
                    return model;
            }

        }

        /// <summary>
        /// Matches the device OS name exactly and case-sensitively against the known names and
        /// returns that entry's flag. Any other name reaches the default branch, where a substring
        /// test accepts Windows 10 and 11 editions: "Windows 10 Pro" passes when Windows10 is
        /// flagged. A name that matches nothing returns false.
        /// </summary>
        private static bool IsOperatingSystemSupported(string osName,
            Dictionary<TargetOS, bool> requirements)
        {
            switch (osName)
            {
                case "Windows Embedded Standard 7":
                    return requirements[TargetOS.WindowsEmbeddedStandard7];
					
                case "Windows Embedded Standard 8":
                    return requirements[TargetOS.WindowsEmbeddedStandard8];

                case "Windows Embedded Standard 2009":
                    return requirements[TargetOS.WindowsEmbeddedStandard2009];

                case "Windows Embedded Industry 8":
                    return requirements[TargetOS.WindowsEmbeddedIndustry8];

                case "Windows 8":
                    return requirements[TargetOS.Windows8];

                case "POSReady 7":
                    return requirements[TargetOS.PosReady7];

                case "Windows 7":
                    return requirements[TargetOS.Windows7];

				default:
                    return (osName.Contains("Windows 10") && requirements[TargetOS.Windows10])
                           || (osName.Contains("Windows 11") && requirements[TargetOS.Windows11]);
            }
        }

        /// <summary>
        /// With no OS flagged, any system passes and the name is never queried. Otherwise an empty
        /// or whitespace name gives 17829943, and an unsupported name gives 17829944 with the name
        /// as the message parameter.
        /// </summary>
        private IModel CheckOperatingSystem(PackageDeployModel model, Dictionary<TargetOS, bool> requirements)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            if (requirements == null)
            {
                throw new ArgumentNullException(nameof(requirements));
            }

            if (requirements.All(x => !x.Value))
            {
                _logger.Info("OS version doesn't matter.");
                return model;
            }

            var deviceOsName = _systemAdapter.OperatingSystemName;
            if (string.IsNullOrWhiteSpace(deviceOsName))
                return new ModelError
                {
                    MessageNumber = 17829943,
                    Message = "Operating system cannot be retrieved on the device."
                };

            if (!IsOperatingSystemSupported(deviceOsName, requirements))
            {
                return new ModelError
                {
                    MessageNumber = 17829944,
                    Message = $@"The package is not compatible with {deviceOsName}.",
                    MessageParams = new[] { deviceOsName }
                };
            }

            _logger.Info($"{deviceOsName} OS meets the requirements.");
            return model;

        }

        /// <summary>
        /// Maps a script path recorded in the package onto the extraction folder and runs it
        /// through the executor. When the recorded path contains the source folder, the part after
        /// it is kept: file C:\Build\Pkg\bin\setup.exe with sourceFile C:\Build\Pkg and path
        /// C:\Temp gives C:\Temp\bin\setup.exe. Otherwise only the file name is kept. An empty file
        /// runs nothing and returns null.
        /// </summary>
        private IModel RunPackageFiles(string file, string sourceFile, string path, bool isService, string parameters, string folderName, int timeOut)
        {
            Logger.GetLogger(this).Debug($"PackageDeployment : Run the  {folderName} script");
            Logger.GetLogger(this).Debug($"PackageDeployment : Running directory :   {path} ");
            IModel result = null;
            var filePath = string.Empty;
            var launchCmdModel = new LaunchCmdModel();
            CommandResponse response = null;
            if (!string.IsNullOrEmpty(file))
            {
                if (!string.IsNullOrEmpty(sourceFile) && file.Contains(sourceFile))
                {
                    // Index 1 is the text after the first occurrence of the source folder and
                    // before any second occurrence.
                    var fileNamePath = file.Split(new[] {sourceFile}, StringSplitOptions.None)[1];
                    // The leading separator has to go, because Path.Combine treats \bin\setup.exe
                    // as rooted and would drop the extraction folder.
                    if (fileNamePath.StartsWith("\\"))
                    {
                        fileNamePath = fileNamePath.Remove(0, 1);
                    }
                    filePath = Path.Combine(path, fileNamePath);
                }
                else
                {
                    var fileNamePath = Path.GetFileName(file);
                    filePath = Path.Combine(path, fileNamePath);
                }

                // The script runs from its own folder, so relative paths inside the package
                // resolve next to it.
                launchCmdModel.WorkingDirectory = Path.GetDirectoryName(filePath);

                Logger.GetLogger(this).Debug("PackageDeployment : FILEPATH for the script::: " + filePath);

                if (!string.IsNullOrEmpty(parameters))
                {
                    launchCmdModel.Parameters = parameters;
                }

                launchCmdModel.Path = filePath;
                launchCmdModel.Timeout = timeOut;
                launchCmdModel.Type = ScriptType.Unknown;

                Logger.GetLogger(this).Debug("PackageDeployment : parameters of the script::: " + launchCmdModel.Parameters);

                // Service-session packages run through LaunchCmdCommand and all others through
                // LaunchCmdTrayCommand.
                if (isService)
                {
                    response = AgentService.ExecuteCommand(new LaunchCmdCommand() { Model = launchCmdModel });
                }
                else
                {
                    response = AgentService.ExecuteCommand(new LaunchCmdTrayCommand() { Model = launchCmdModel });
                }
                Logger.GetLogger(this).Debug("PackageDeployment : end of the script execution " + launchCmdModel.Parameters);
            }
            // A null response leaves result null, and callers store that as the script result
            // without treating it as an error.
            if (response != null)
            {
                result = response.ResponseValue;
            }

            return result;
        }

        /// <summary>
        /// Runs the start or stop action with the shared IVncManager. A null model gives 6295563,
        /// and an unknown action gives 6295569 with its text built by FormatMessage. A
        /// LocalizedException thrown by an action returns its own ModelError; any other exception
        /// gives 6299652 with the exception text as parameter.
        /// </summary>
        private IModel VncProxy(VncProxyCommand command)
        {
            var model = command.Model;

            if (model == null)
            {
                var error = new ModelError
                {
                    MessageNumber = 6295563,
                    Message = "Model of VncProxyCommand is null"
                };
                _logger.Error(error.Message);
                return error;
            }

            try
            {
                switch (model.Action)
                {
                    case VncProxyAction.Start:
                        return StartVncProxyAction(_vncManager, model);
                    case VncProxyAction.Stop:
                        return StopVncProxyAction(_vncManager, model);
                    default:
                        var anotherAction = new ModelError
                        {
                            MessageNumber = 6295569
                        };
                        _logger.Error(anotherAction.FormatMessage());
                        return anotherAction;
                }
            }
            catch (LocalizedException e)
            {
                _logger.Error(e.Message);
                return e.ModelError;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return new ModelError
                {
                    MessageNumber = 6299652,
                    MessageParams = new[] { e.Message }
                };
            }
        }

        /// <summary>
        /// Preconditions are checked in order and the first failure throws: the service must be
        /// found (6299650), Port must be non-zero (6295577), and ManagerName (6295578) and
        /// RepeaterId (6295579) must be set. The steps then run in a fixed order: a free local TCP
        /// port is chosen, the remote Host:Port is checked, the agent connector is started on that
        /// local port, the service is configured with the same port and finally made ready.
        /// </summary>
        private IModel StartVncProxyAction(IVncManager vncManager, VncProxyModel model)
        {
            if (!vncManager.ProViewerServiceFound())
                throw new LocalizedException(6299650);
            if (model.Port == 0)
                throw new LocalizedException(6295577);
            if (string.IsNullOrEmpty(model.ManagerName))
                throw new LocalizedException(6295578);
            if (string.IsNullOrEmpty(model.RepeaterId))
                throw new LocalizedException(6295579);

            var port = Miletia.Common.Utils.Utils.FreeTcpPort();
            vncManager.CheckRemoteConnection(model.Host, model.Port);
            vncManager.StartAgentConnector(model.ManagerName, model.Port, model.RepeaterId, model.Host, port);
            vncManager.ConfigureProViewerService(model.RepeaterId, model.ManagerIp, port);
            vncManager.MakeProViewerServiceReady();
            return model;
        }

        /// <summary>
        /// Requires only that the service exists; the stop itself is left to the manager.
        /// </summary>
        private IModel StopVncProxyAction(IVncManager vncManager, VncProxyModel model)
        {
            if (!vncManager.ProViewerServiceFound())
                throw new LocalizedException(6299650);

            _vncManager.StopVncProxyAction();
            return model;
        }

		/// <summary>
		/// Falls back to an empty string when LocalFolderPath is null. A null AgentConfiguration
		/// throws NullReferenceException on access.
		/// </summary>
		private string FolderExchange => AgentService.AgentConfiguration.LocalFolderPath ?? string.Empty;

		/// <summary>
		/// Showing and hiding the screen saver run synchronously as a tray command, passing on or
		/// off to the ScreenManager executable named after the OEM product name, and return that
		/// command's response. Every other action is queued on a background task and the model is
		/// returned at once, so the reply goes out before the device powers down.
		/// </summary>
		private IModel PowerManagement(PowerManagementCommand command)
		{			  
			Logger.GetLogger(this).Debug("Begin PowerManagement");
			var model = command.Model;

            IModel result;
			if(model != null)
			{
                switch (model.ShutDown)
                {
                    case ShutDown.ShowScreenSaver:
                        result = AgentService.ExecuteCommand(new LaunchCmdTrayCommand
                        {
                            Model = new LaunchCmdModel
                            {
                                Parameters = "on",
                                Path = $"{Miletia.Common.OemConfiguration.ProductName}.ScreenManager.exe"
                            }
                        }).ResponseValue;
                        break;
                    case ShutDown.HideScreenSaver:
                        result = AgentService.ExecuteCommand(new LaunchCmdTrayCommand
                        {
                            Model = new LaunchCmdModel
                            {
                                Parameters = "off",
                                Path = $"{Miletia.Common.OemConfiguration.ProductName}.ScreenManager.exe"
                            }
                        }).ResponseValue;
						break;

                    default:
                        System.Threading.Tasks.Task.Run(() => DelayedPowerAction(model));
						result = model;
						break;
                }
			}
            else
            {
	            result = new ModelError
	            {
		            MessageNumber = 6295555,
		            Message = "Model of PowerManagementCommand is null",
	            };
                Logger.GetLogger(this).Error(result.Message);
            }

			Logger.GetLogger(this).Debug("End PowerManagement");
			return result;
		}

        /// <summary>
        /// Runs on a thread-pool thread. It waits 10 s, then polls AgentService.CanReboot every 10
        /// s with no upper limit, so a flag that stays false keeps this task waiting. Reboot-type
        /// actions call UtilsApi.Reboot, and shutdown-type actions, SuspendToRam included, call
        /// UtilsApi.Shutdown; values with no case here do nothing.
        /// </summary>
        private void DelayedPowerAction(PowerManagementModel model)
        {
            Logger.GetLogger(this).Debug("Start delayed power action");

            Thread.Sleep(10000);
            while (!AgentService.CanReboot)
            {
                Thread.Sleep(10000);
                Logger.GetLogger(this).Debug("Cannot reboot now, CanReboot is false");
            }

            try
            {
                switch (model.ShutDown)
                {
                    case ShutDown.Reboot:
                    case ShutDown.RebootCompulsorily:
                    case ShutDown.SoftwareReboot:
                        UtilsApi.Reboot();
                        break;

                    case ShutDown.ShutDown:
                    case ShutDown.PoweredOff:
                    case ShutDown.ForceShutDown:
                    case ShutDown.SuspendToRam:
                        UtilsApi.Shutdown();
                        break;

                    case ShutDown.LogOff:
                    case ShutDown.ForceLogOff:
                        {
                            // Log-off goes through WMI: Win32Shutdown is invoked on each
                            // Win32_OperatingSystem instance with the ShutDown enum's numeric
                            // value as Flags. EnablePrivileges lets the call use the process's
                            // shutdown privilege, and a non-zero returnValue becomes a
                            // Win32Exception.
                            var mc = new ManagementClass("Win32_OperatingSystem");
                            var returnValue = 0;

                            mc.Scope.Options.EnablePrivileges = true;

                            foreach (ManagementObject manageObject in mc.GetInstances())
                            {
                                var mbo = manageObject.GetMethodParameters("Win32Shutdown");
                                mbo["Flags"] = model.ShutDown;
                                mbo["Reserved"] = 0;
                                var output = manageObject.InvokeMethod("Win32Shutdown", mbo, null);
                                if (output != null)
                                {
                                    returnValue = Convert.ToInt32(output["returnValue"]);
                                }

                                if (returnValue != 0)
                                {
                                    throw new Win32Exception(returnValue);
                                }
                            }

                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // The command has already answered by the time this runs, so a failure here only
                // reaches the log.
                var result = new ModelError
                {
                    MessageNumber = 6295556,
                    Message = "Error during power management command",
                };
                Logger.GetLogger(this).Error(e);
            }

            Logger.GetLogger(this).Debug("End delayed power action");
        }

        /// <summary>
        /// Finds this computer's location in Active Directory. RootDSE gives the default naming
        /// context, e.g. DC=corp,DC=local, which becomes the search base, and the subtree search
        /// looks for a computer object named after the machine. Only a single hit sets FullPath; no
        /// hit or several hits leave it unset. A machine outside a domain throws and gets an empty
        /// FullPath. All three directory objects are disposed in finally.
        /// </summary>
        private IModel GetAdMachinePath()
        {
            var result = new ActiveDirectoryInformationModel();
            DirectoryEntry rootEntry = null;
            DirectoryEntry domainRootEntry = null;
            DirectorySearcher deviceSearcher = null;
            try
            {
                rootEntry = new DirectoryEntry("LDAP://RootDSE");
                var pathToDomain = rootEntry.Properties["defaultNamingContext"].Value.ToString();
                domainRootEntry = new DirectoryEntry($"LDAP://{pathToDomain}");
                deviceSearcher = new DirectorySearcher(domainRootEntry);
                var deviceName = Environment.MachineName;
                deviceSearcher.Filter = ("(&(objectClass=computer)(name=" + EscapeLdapFilterValue(deviceName) + "))");
                deviceSearcher.SearchScope = SearchScope.Subtree;

                SearchResultCollection deviceResults = deviceSearcher.FindAll();

                if (deviceResults.Count == 1)
                {
                    var deviceADCurrentPath = deviceResults[0].GetDirectoryEntry().Path.Replace("LDAP://", "");
                    result.FullPath = CleanCNEntriesFromADPath(deviceADCurrentPath);
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Debug("An error occured while getting LDAP information (normal if this device is not on the domain)", e);
                result.FullPath = string.Empty;
            }
            finally
            {
                rootEntry?.Dispose();
                deviceSearcher?.Dispose();
                domainRootEntry?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Writes each character that has meaning in an LDAP search filter as a backslash plus two
        /// hex digits, so a machine name cannot change the filter: PC(1) becomes PC\281\29. Null is
        /// treated as an empty string.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            var stringBuilder = new StringBuilder();
            foreach (var character in value ?? string.Empty)
            {
                switch (character)
                {
                    case '\\':
                        stringBuilder.Append(@"\5c");
                        break;
                    case '*':
                        stringBuilder.Append(@"\2a");
                        break;
                    case '(':
                        stringBuilder.Append(@"\28");
                        break;
                    case ')':
                        stringBuilder.Append(@"\29");
                        break;
                    case '\0':
                        stringBuilder.Append(@"\00");
                        break;
                    default:
                        stringBuilder.Append(character);
                        break;
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Keeps every comma-separated part that does not start with CN= in any case, and rejoins
        /// them with commas, trimming the trailing one. A path made only of CN parts gives an empty
        /// string.
        /// </summary>
        private string CleanCNEntriesFromADPath(string deviceADCurrentPath)
        {
            var stringBuilder = new StringBuilder();
            foreach (var entity in deviceADCurrentPath.Split(','))
            {
                if(!entity.StartsWith("CN=", StringComparison.InvariantCultureIgnoreCase))
                {
                    stringBuilder.Append(entity + ",");
                }
            }
            return stringBuilder.ToString().TrimEnd(',');
        }

        /// <summary>
        /// Uploads one file, the newest file of a folder, or a set of files and folders bundled
        /// into one archive. A null model or a blank TargetPath gives 6295558. On a local server a
        /// single file is not uploaded; Path is filled with an escaped form of its location
        /// instead.
        /// </summary>
        private IModel FileArchive(FileArchiveCommand command)
        {
            IModel response;
            var model = command?.Model;

            if (model == null)
            {
                response = new ModelError
                {
                    MessageNumber = 6295558,
                    Message = "Model of FileArchiveCommand is null"
                };
                Logger.GetLogger(this).Error(response.Message);
                return response;
            }
            if (string.IsNullOrWhiteSpace(model.TargetPath))
            {
                response = new ModelError { MessageNumber = 6295558, Message = "Target Path is null or empty" };
                Logger.GetLogger(this).Error(response.Message);
                return response;
            }

            try
            {
                if (!model.MultipleItems)
                {
                    // Quotes are stripped and spaces trimmed, so a quoted path pasted with
                    // surrounding blanks still resolves to the file.
                    model.TargetPath = model.TargetPath.Replace("\"", "").Trim();

                    FileInfo fileInfo;

                    // GetLastModifiedFile treats TargetPath as a folder and picks its most
                    // recently written file from the top level only, ignoring subfolders. A
                    // missing folder gives 6295813 and an empty one gives 6295814.
                    if (model.GetLastModifiedFile)
                    {
                        var directory = new DirectoryInfo(model.TargetPath);
                        if (!directory.Exists)
                        {
                            response = new ModelError
                            {
                                MessageNumber = 6295813,
                                Message = "The folder does not exist.",
                                MessageParams = new[] {model.TargetPath}
                            };
                            Logger.GetLogger(this).Error(response.Message);
                            return response;
                        }

                        var files = directory.GetFiles();

                        if (!files.Any())
                        {
                            response = new ModelError
                            {
                                MessageNumber = 6295814,
                                Message = "The folder is empty.",
                                MessageParams = new[] { model.TargetPath }
                            };
                            Logger.GetLogger(this).Error(response.Message);
                            return response;
                        }

                        fileInfo = files.OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                        
                        model.TargetPath = fileInfo?.FullName;
                    }
                    else
                    {
                        fileInfo = new FileInfo(model.TargetPath);
                    }

                    if (fileInfo == null || !fileInfo.Exists)
                    {
                        response = new ModelError
                        {
                            MessageNumber = 6295557,
                            Message = "The file does not exist.",
                            MessageParams = new[] {model.TargetPath}
                        };
                        Logger.GetLogger(this).Error(response.Message);
                        return response;
                    }
                    // Size is the length of the original file, taken before any compression.
                    model.Size = fileInfo.Length;
                    
                    if (!AgentService.AgentInfo.IsLocalServer)
                    {
                        string zipFile = null;
                        try
                        {
                            if (model.Compress)
                            {
                                // The archive is named after the file and holds only that file.
                                // TargetPath is switched to the archive so that UploadFile sends
                                // it instead of the raw file.
                                var package = new Package(Path.GetFileName(fileInfo.Name));
                                package.Add(fileInfo);
                                zipFile = package.Create();

                                model.TargetPath = zipFile;
                            }

                            response = AgentService.AdapterTransfer.UploadFile(command);
                        }
                        finally
                        {
                            // The temporary archive is deleted whether or not the upload
                            // succeeded. Delete errors are ignored so they cannot replace the
                            // upload result.
                            if (model.Compress && !string.IsNullOrEmpty(zipFile) && File.Exists(zipFile))
                            {
                                try
                                {
                                    File.Delete(zipFile);
                                }
                                // ReSharper disable once EmptyGeneralCatchClause
                                catch
                                {
                                    // ignored
                                }
                            }
                        }
                    }
                    else
                    {
                        // Each backslash becomes %2F, the URL-encoded slash, and &hf=true is
                        // appended: C:\logs\a.log gives C:%2Flogs%2Fa.log&hf=true.
                        model.Path = model.TargetPath.Replace(Path.DirectorySeparatorChar.ToString(), "%2F") +
                                     "&hf=true";
                        response = model;
                    }
                }
                else
                {
                    // Entries are separated by |. Each one is trimmed, and blank entries or paths
                    // that are neither a folder nor a file are skipped without any error.
                    var targetPaths = model.TargetPath.Split('|');
                    if (targetPaths.Length == 0)
                    {
                        response = new ModelError { MessageNumber = 6295558, Message = "Target Path is empty" };
                        Logger.GetLogger(this).Error(response.Message);
                        return response;
                    }

                    string zipFile = null;
                    try
                    {
                        // The archive name is the product name plus a UTC timestamp in
                        // yyyy-dd-M-HH-mm-ss order, with the day before the month.
                        var package = new Package($@"{Miletia.Common.OemConfiguration.ProductName}_{DateTime.UtcNow:yyyy-dd-M-HH-mm-ss}");
                        foreach (var item in targetPaths)
                        {
                            var info = item.Trim();
                            if (!string.IsNullOrEmpty(info))
                            {
                                if (Directory.Exists(info))
                                {
                                    // A folder is added with its whole subtree as one
                                    // PackageDirectory.
                                    var directory = new DirectoryInfo(info);
                                    package.Add(AddFolderAndChildrensToZip(directory, package));
                                }
                                else if (File.Exists(info))
                                {
                                    package.Add(new FileInfo(info));
                                }
                            }
                        }
                        // Create is called even when every entry was skipped.
                        zipFile = package.Create();

                        model.TargetPath = zipFile;

                        response = AgentService.AdapterTransfer.UploadFile(command);
                    }
                    finally
                    {
                        if (!string.IsNullOrEmpty(zipFile) && File.Exists(zipFile))
                        {
                            try
                            {
                                File.Delete(zipFile);
                            }
                            // ReSharper disable once EmptyGeneralCatchClause
                            catch
                            {
                                // ignored
                            }
                        }
                    }
                }
            }
            catch (LocalizedException e)
            {
                // A LocalizedException supplies its own error. Any other exception gives a
                // ModelError with only a message and no MessageNumber.
                response = e.ModelError;
            }
            catch (Exception e)
            {
                response = new ModelError()
                {
                    Message = $@"Unexpected error: {e.Message}"
                };
                Logger.GetLogger(this).Error(e);
            }
            return response;
        }

        /// <summary>
        /// Mirrors a folder tree into PackageDirectory nodes. The top call creates a root node
        /// named after the folder, and nested calls attach their nodes through AddDirectory on the
        /// parent. Subfolders are walked before the folder's files are added. The node for the
        /// current level is returned, so the top call returns the root that the caller adds to the
        /// package.
        /// </summary>
        private static PackageDirectory AddFolderAndChildrensToZip(DirectoryInfo directoryInfo, Package package, PackageDirectory packageDirectory = null)
        {
            PackageDirectory newPackageDirectory;
            if (packageDirectory == null)
            {
                newPackageDirectory = new PackageDirectory(directoryInfo.Name);
            }
            else
            {
                newPackageDirectory = packageDirectory.AddDirectory(directoryInfo);
            }
            foreach (var directory in directoryInfo.GetDirectories())
            {
                AddFolderAndChildrensToZip(directory, package, newPackageDirectory);
            }
            foreach (var file in directoryInfo.GetFiles())
            {
                newPackageDirectory.AddFile(file);
            }
            return newPackageDirectory;
        }

        /// <summary>
        /// Downloads a file into a chosen folder unless it is already there. Name is cut to its
        /// bare file name, so ..\cfg\a.ini becomes a.ini. The folder depends on the model: the
        /// monitoring rules folder combined with TargetPath for monitoring scripts, and the local
        /// folder when TargetPath is empty. The #managerCertificate# marker selects the folder
        /// returned by SetCurrentDirectoryFromAssembly; any other value uses TargetPath itself.
        /// </summary>
        private IModel FileDeploy(FileDeployCommand command)
		{
			IModel result;
			var deployFile = command.Model;
			if (command.Model != null)
			{
				try
				{
					if (AgentService.AgentConfiguration != null)
					{
						if (!string.IsNullOrEmpty(deployFile.TargetPath))
						{
							deployFile.TargetPath = deployFile.TargetPath.Replace("\"", "");
						}

						deployFile.Name = !string.IsNullOrEmpty(deployFile.Name) ? new FileInfo(deployFile.Name).Name : string.Empty;

						string targetPath;
						
                        if (deployFile.IsMonitoringScript)
                        {
							targetPath = Path.Combine(AgentService.AgentConfiguration.MiletiaMonitoringRulesFolder,
	                            deployFile.TargetPath);
						}
                        else if (string.IsNullOrEmpty(deployFile.TargetPath))
						{
	                        targetPath = AgentService.AgentConfiguration.LocalFolderPath;
						}
                        else if (deployFile.TargetPath == "#managerCertificate#")
						{
	                        targetPath = Miletia.Common.Utils.Utils.SetCurrentDirectoryFromAssembly();
						}
						else
						{
							targetPath = deployFile.TargetPath;
						}

						// TargetPath now holds the folder plus the file name. With an empty Name
						// it stays the folder, so the existence check then looks for the source
						// Path's file name inside it.
						deployFile.TargetPath = Path.Combine(targetPath, deployFile.Name);

						//Do not download the file if the file exists
						var file = string.Empty;

						if (string.IsNullOrEmpty(deployFile.Name))
						{
							file = Path.Combine(deployFile.TargetPath, Path.GetFileName(deployFile.Path));
						}
						else
						{
							file = deployFile.TargetPath;
						}

						// Without OverwriteFile an existing file is kept. This is reported with
						// message 13635593 on the returned model, which is not a ModelError.
						if (deployFile.OverwriteFile || !File.Exists(file))
						{
							result = AgentService.AdapterTransfer.DownloadFile(command);
						}
						else
						{
							result = deployFile;
							deployFile.MessageNumber = 13635593;
							deployFile.Message = "The file already exists in the destination folder";
						}
					}
					else
					{
						result = new ModelError
						{
							MessageNumber = 6295559,
							Message = "AgentConfiguration is null"
						};
					}
				}
				catch (DirectoryNotFoundException e)
				{
					Logger.GetLogger(this).Error(e);
					result = new ModelError
					{
						MessageNumber = 6295560,
						Message = e.Message
					};
				}
				catch (Exception e)
				{
					Logger.GetLogger(this).Error(e);
					Logger.GetLogger(this).Error("Error during downloading file");
					result = new ModelError
					{
						MessageNumber = 6295561,
						Message = "Error during download file"
					};
				}
			}
			else
			{
				result = new ModelError
				{
					MessageNumber = 6295562,
					Message = "Model of FileDeployCommand is null"
				};
				Logger.GetLogger(this).Error(result.Message);
			}

			// Removes a partly downloaded file. When TargetPath is a folder, File.Exists is false
			// and nothing is deleted.
			if (result is IModelError && deployFile != null)
			{
				Logger.GetLogger(this).Debug("Error while downloading file, delete it");
				if (deployFile.TargetPath != null && File.Exists(deployFile.TargetPath))
				{
					try
					{
						File.Delete(deployFile.TargetPath);
					}
					catch (Exception e)
					{
						Logger.GetLogger(this).Warn("Error while deleting file {0}", deployFile.TargetPath);
						Logger.GetLogger(this).Warn(e);
					}
				}
			}
			
			return result;
		}

        /// <summary>
        /// Collects each kind of remote-access setting through its own adapter, each inside its own
        /// try. An adapter that throws leaves its property unset and only logs a warning, so the
        /// other settings are still reported.
        /// </summary>
        private IModel GetRemoteServices()
        {
            var result = new RemoteServicesModel();
            try
            {
                var remoteDesktopHandler = new RemoteDesktopAdapter();
                result.RemoteDesktop = remoteDesktopHandler.GetInfo();
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Warn("Unable to retrieve Remote Desktop configuration", e);
            }

            try
            {
                var secureShellHandler = new SecureShellAdapter();
                result.SecureShell = secureShellHandler.GetInfo();
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Warn("Unable to retrieve TeamViewer configuration", e);
            }

            try
            {
                var teamViewerHandler = new TeamViewerAdapter();
                result.TeamViewer = teamViewerHandler.GetInfo();
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Warn("Unable to retrieve TeamViewer configuration", e);
            }

            try
            {
                var vncHandler = new VncAdapter();
                result.VNC = vncHandler.GetInfo();
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Warn("Unable to retrieve UltraVNC configuration", e);
            }

            try
            {
                var proViewerHandler = new ProViewerAdapter();
                result.ProViewer = proViewerHandler.GetInfo();
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Warn("Unable to retrieve proViewer configuration", e);
            }

            return result;
        }

        /// <summary>
        /// Builds the remote-services and Active Directory commands through Utils.ProcessCommand
        /// with this adapter and returns only those that are not null, so the list can be empty.
        /// </summary>
        public IList<ICommand<IModelCommand>> GetConfiguration()
        {
            var result = new List<ICommand<IModelCommand>>();

            var remoteServicesCommand = Miletia.Common.Utils.Utils.ProcessCommand<RemoteServicesCommand, RemoteServicesModel>(this);
            if (remoteServicesCommand != null)
            {
                result.Add(remoteServicesCommand);
            }

            var adInformationCommand = Miletia.Common.Utils.Utils.ProcessCommand<ActiveDirectoryInformationCommand, ActiveDirectoryInformationModel>(this);
            if (adInformationCommand != null)
            {
                result.Add(adInformationCommand);
            }

            return result;
        }
    }
}
