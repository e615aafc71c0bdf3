/*
 * Adapter variant that keeps all of UserExperienceAdapter's dispatch and screen saver handling and
 * replaces only the boot screen step. Its version of that step downloads the image, saves it as
 * c:\windows\Boot.bmp and edits boot.ini in the same way as the base class. It differs in that it
 * has no AgentConfiguration check and no exception handling, so any failure propagates out of Do
 * to its caller.
 */
using System;
using System.Drawing;
using System.IO;
using Miletia.Common.Agent;
using Miletia.Common.Commands.UserExperience;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Windows.UserExperience
{
    /// <summary>
    /// Carries the same GUID as the base adapter, plus an extra version string argument to
    /// CompatiblePlatforms.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("EA3A7BAD-1121-479D-9780-E8A6323ED14A")]
    [CompatiblePlatforms(new[] { PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows }, "6.1.7600")]
    public class UserExperienceWindows7Adapter : UserExperienceAdapter
    {
        public UserExperienceWindows7Adapter(IExecutor agentService)
            : base(agentService)
        {
        }

        // Returns the model whenever the downloaded image exists, whether or not boot.ini was
        // rewritten. Error 13635588 is returned only when the image file is missing.
        protected override IModel ConfigurationBootScreen(ConfigurationBootScreenCommand command)
        {
            Logger.GetLogger(this).Debug("Begin ConfigurationBootScreen()");
            IModel result;
            var model = command.Model;
            if (model != null)
            {
                // Reads AgentService.AgentConfiguration without the null check that the base
                // method makes.
                if (string.IsNullOrEmpty(model.TargetPath))
                    model.TargetPath = Path.Combine(AgentService.AgentConfiguration.LocalFolderPath, model.Name);
                else
                    model.TargetPath = Path.Combine(model.TargetPath, model.Name);
                AgentService.AdapterTransfer.DownloadFile(command);
                if (File.Exists(model.TargetPath))
                {
                    Logger.GetLogger(this).Debug("file to transform to BMP => " + model.TargetPath);
                    using (Image image = Image.FromFile(model.TargetPath))
                    {
                        if (File.Exists(@"c:\windows\Boot.bmp"))
                            File.Delete(@"c:\windows\Boot.bmp");
                        image.Save(@"c:\windows\Boot.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
                    }
                    var file = new FileInfo(@"c:\windows\Boot.bmp");
                    if (file.Exists)
                    {
                        // The boot.ini steps run whenever Boot.bmp exists; if boot.ini is absent,
                        // these calls throw out of the method.
                        File.SetAttributes(@"c:\boot.ini", FileAttributes.Normal);
                        if (File.Exists(@"c:\boot.ini.bak"))
                            File.Delete(@"c:\boot.ini.bak");
                        File.Copy(@"c:\boot.ini", @"c:\boot.ini.bak");
                        string[] allfile = File.ReadAllLines(@"c:\boot.ini");
                        using (StreamWriter bootIniWriter = new StreamWriter(@"c:\boot.ini", false))
                        {
                            bool bootEntry = false;
                            foreach (string line in allfile)
                            {
                                string newLine = line;
                                // The same rule as in the base class: after the "[operating
                                // systems]" header, every line containing "multi(" gets "
                                // /bootlogo /noguiboot" appended.
                                if (line.Contains("[operating systems]"))
                                    bootEntry = true;
                                if (bootEntry && line.Contains("multi("))
                                    newLine += " /bootlogo /noguiboot";
                                bootIniWriter.WriteLine(newLine);
                            }
                            bootIniWriter.Flush();
                        }
                    }
                    result = model;
                }
                else
                    result = new ModelError {MessageNumber = 13635588, Message = "Cannot find image file or boot.ini file"};
            }
            else
                result = this.InitializeBootScreen(command);
            Logger.GetLogger(this).Debug("End ConfigurationBootScreen()");
            return result;
        }
    }
}
