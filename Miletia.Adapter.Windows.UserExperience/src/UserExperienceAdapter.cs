/*
 * Adapter that dispatches user-experience commands (wallpaper, boot screen and screen saver) by
 * the GUID of the command type. A command without a model means "read the current state"; a
 * command with a model means "apply it". Every failure comes back as a ModelError with its own
 * message number instead of an exception. GetConfiguration collects the current screen saver and
 * boot screen state as commands. ConfigurationBootScreen is virtual so that a derived adapter can
 * replace the boot image step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.UserExperience;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.UserExperience;
using Miletia.Common.Utils;
using Miletia.Common.Windows;

namespace Miletia.Adapter.Windows.UserExperience
{
    [System.Runtime.InteropServices.GuidAttribute("EA3A7BAD-1121-479D-9780-E8A6323ED14A")]
     [CompatiblePlatforms(new[] { PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows})]
    public partial class UserExperienceAdapter : IAdapterConfiguration
    {
        private readonly ILogger _logger;

        public IExecutor AgentService { get; private set; }

        // AgentService supplies the agent configuration and the file transfer used by the boot
        // screen step.
        public UserExperienceAdapter(IExecutor agentService)
        {
            _logger = Logger.GetLogger(this);
            AgentService = agentService;
        }

        public bool IsAvailable()
        {
            return true;
        }

        // Never returns an exception. A null command yields 13635586 and an unknown command type
        // yields 13635585.
        public IModel Do(ICommand<IModelCommand> command)
        {
            IModel result;
            if (command != null )
            {
                // The type's GUID string is upper-cased before it is compared with the GUID
                // constants of the command classes.
                switch (command.GetType().GUID.ToString().ToUpper())
                {
                    case ConfigurationWallpaperCommand.GUID:
                        result = this.ChangeWallpaper(command.Model as ConfigurationWallpaperModel);
                        break;
                    case ConfigurationBootScreenCommand.GUID:
                        result = this.ConfigurationBootScreen(command as ConfigurationBootScreenCommand);
                        break;
                    case ConfigurationScreenSaverCommand.GUID:
                        result = this.ConfigurationScreenSaver(command as ConfigurationScreenSaverCommand);
                        break;
                    default: 
                        Logger.GetLogger(this).Error("The command passed in parameters is not supported by UserExperienceAdapter"); 
                        result = new ModelError {MessageNumber = 13635585, Message = "The command passed in parameters is not supported by UserExperienceAdapter"};
                        break;
                }
            }
            else
            {
                Logger.GetLogger(this).Error("The command passed in parameters is null");
                result = new ModelError { MessageNumber = 13635586, Message = "The command passed in parameters is null"};
            }
            return result;
        }

        // A null model reads the current state. Otherwise the method applies the settings live,
        // then writes them to the registry, and returns the same model with its screen saver list
        // refreshed. It returns null when SetScreenSaver reports failure.
        private IModel ConfigurationScreenSaver(ConfigurationScreenSaverCommand command)
        {
            IModel result = null;
            var model = command.Model;
            try
            {
                if (model != null)
                {
                    if (ScreenSaverConfiguration.SetScreenSaver(command))
                    {
                        var ur = new UtilsRegistry
                                     {
                                         UpdateCurrentUsers =
                                             ScreenSaverConfiguration.ConfigurationScreensaverRegistryCurrentUsers,
                                         UpdateUsers = ScreenSaverConfiguration.ConfigurationScreensaverRegistryUsers
                                     };

                        // All-users profiles are updated before the current users, in this order.
                        ur.UpdateUsersParameters(command);
                        ur.UpdateCurrentUsersParameters(command);

                        // This may set the list to null if the System folder cannot be listed.
                        model.ScreensaverList = ScreenSaverConfiguration.GetScreensaverList();

                        result = model;
                    }
                }
                else
                {
                    result = ScreenSaverConfiguration.InitializeConfigurationScreenSaver(command);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
                result = new ModelError {MessageNumber = 13635587, Message = "Error during ConfigurationScreenSaver"};
            }
            return result;
        }

        // Downloads the requested image, saves it as c:\windows\Boot.bmp, and adds boot switches
        // to boot.ini, keeping a copy of the previous file in boot.ini.bak. Any exception becomes
        // error 13635590, and a missing AgentConfiguration becomes 13635589. A null model reads
        // the current state instead.
        protected virtual IModel ConfigurationBootScreen(ConfigurationBootScreenCommand command)
        {
            Logger.GetLogger(this).Debug("Begin ConfigurationBootScreen()");
            IModel result = null;
            var model = command.Model;
            if (model != null)
            {
                try
                {
                    if (AgentService.AgentConfiguration != null)
                    {
                        // TargetPath is treated as a folder and always gets the file name
                        // appended; with no folder given, the agent's local folder is used.
                        if (string.IsNullOrEmpty(model.TargetPath))
                            model.TargetPath = Path.Combine(AgentService.AgentConfiguration.LocalFolderPath, model.Name);
                        else
                            model.TargetPath = Path.Combine(model.TargetPath, model.Name);
                        AgentService.AdapterTransfer.DownloadFile(command);
                        if (File.Exists(model.TargetPath))
                        {
                            Logger.GetLogger(this).Debug("file to transform to BMP => " + model.TargetPath);
                            // The using block disposes the image, which releases the lock that
                            // Image.FromFile holds on the downloaded file.
                            using (Image image = Image.FromFile(model.TargetPath))
                            {
                                // Any existing Boot.bmp is deleted first so that the save replaces
                                // it.
                                if (File.Exists(@"c:\windows\Boot.bmp"))
                                    File.Delete(@"c:\windows\Boot.bmp");
                                image.Save(@"c:\windows\Boot.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
                            }
                            var file = new FileInfo(@"c:\windows\Boot.bmp");
                            if (file.Exists && File.Exists(@"c:\boot.ini"))
                            {
                                // Resets attributes such as read-only so that the file can be
                                // backed up and rewritten.
                                File.SetAttributes(@"c:\boot.ini", FileAttributes.Normal);
                                // File.Copy without overwrite throws if the target exists, so the
                                // old backup is removed first.
                                if (File.Exists(@"c:\boot.ini.bak"))
                                    File.Delete(@"c:\boot.ini.bak");
                                File.Copy(@"c:\boot.ini", @"c:\boot.ini.bak");
                                string[] allfile = File.ReadAllLines(@"c:\boot.ini");
                                // Passing false truncates boot.ini; every line read above is
                                // written back, with only the boot entries changed.
                                using (StreamWriter bootIniWriter = new StreamWriter(@"c:\boot.ini", false))
                                {
                                    bool bootEntry = false;
                                    foreach (string line in allfile)
                                    {
                                        string newLine = line;
                                        if (line.Contains("[operating systems]"))
                                            bootEntry = true;
                                        // Only lines after the "[operating systems]" header that
                                        // contain "multi(" are changed; for example
                                        // "multi(0)disk(0)rdisk(0)partition(1)\WINDOWS=\"X\"
                                        // /fastdetect" gains " /bootlogo /noguiboot" at its end.
                                        if (bootEntry && line.Contains("multi("))
                                            newLine += " /bootlogo /noguiboot";
                                        bootIniWriter.WriteLine(newLine);
                                    }
                                    bootIniWriter.Flush();
                                }
                            }
                            else
                            {
                                result = new ModelError {MessageNumber = 13635588, Message = "Cannot find image file or boot.ini file"};
                            }
                        }
                        else
                        {
                            result = new ModelError {MessageNumber = 13635588, Message = "Cannot find image file or boot.ini file"};
                        }
                        // A null result here means that no error was recorded, so the updated
                        // model is returned.
                        if (result == null)
                            result = model;
                    }
                    else
                    {
                        result = new ModelError {MessageNumber = 13635589, Message = "AgentConfiguration is null"};
                    }
                }
                catch(Exception ex)
                {
                    Logger.GetLogger(this).Error(ex);
                    result = new ModelError {MessageNumber = 13635590, Message = "Error during set boot screen"};
                }
            }
            else
                result = this.InitializeBootScreen(command);
            Logger.GetLogger(this).Debug("End ConfigurationBootScreen()");
            return result;
        }


        #region Configuration

        // Builds the current configuration as a list: the screen saver command first, then the
        // boot screen command. A null from Utils.ProcessCommand leaves that entry out.
        public IList<ICommand<IModelCommand>> GetConfiguration()
        {
        	var listCommand = new List<ICommand<IModelCommand>>();

			var screenSaverCommand = Utils.ProcessCommand<ConfigurationScreenSaverCommand, ConfigurationScreenSaverModel>(this, null);
			if (screenSaverCommand != null)
			{
				listCommand.Add(screenSaverCommand);
			}

			var bootScreenCommand = Utils.ProcessCommand<ConfigurationBootScreenCommand, ConfigurationBootScreenModel>(this, null);
			if (bootScreenCommand != null)
			{
				listCommand.Add(bootScreenCommand);
			}
			
            return listCommand;
        }
		#endregion
	}
}
