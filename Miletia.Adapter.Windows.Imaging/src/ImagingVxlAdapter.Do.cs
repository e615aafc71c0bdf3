using System.IO;
using Miletia.Common.Command;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Imaging;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Models.Imaging;

namespace Miletia.Adapter.Windows.Imaging
{
    /// <summary>
    /// Command entry of ImagingVxlAdapter: after the FTP check, leaves the request on the imaging
    /// partition (upload.txt for a backup, updates.txt for a restore) and reboots into it.
    /// </summary>
    public partial class ImagingVxlAdapter
    {
        public IModel Do(ICommand<IModelCommand> command)
        {
            if (command == null)
            {
                Logger.GetLogger(this).Error("The command passed in parameters is null");
                return new ModelError { MessageNumber = 17829890, Message = "The command passed in parameters is null" };
            }
            var imagingCommand = command as ImagingVxlCommand;
            if (imagingCommand == null)
            {
                Logger.GetLogger(this).Error("The command passed in parameters is not supported by ImagingVxlAdapter");
                return new ModelError { MessageNumber = 17829889, Message = "The command passed in parameters is not supported by ImagingVxlAdapter" };
            }
            var model = imagingCommand.Model;
            if (model == null)
                return new ImagingVxlModel();
            var restore = model.ImageMode == ImageVxlMode.RESTORE;
            ModelError modelError;
            if (!CheckFtp(model, restore, out modelError))
                return modelError;
            // The imaging partition is read by the Linux side, hence the Unix line ends.
            File.WriteAllText(Path.Combine(IMAGING_PARTITION, restore ? UPDATES_FILENAME : UPLOAD_FILENAME),
                              string.Join(NEWLINE_UNIX, $"ftp://{model.FtpUrl}:{model.FtpPort}{model.Path}", model.FtpLogin, model.FtpPassword, model.ImageName) + NEWLINE_UNIX);
            var response = AgentService.ExecuteCommand(new PowerManagementCommand { Model = new PowerManagementModel { ShutDown = ShutDown.REBOOT } });
            return response.ResponseValue is IModelError ? response.ResponseValue : model;
        }
    }
}
