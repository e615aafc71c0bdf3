using Miletia.Common.Command;
using Miletia.Common.Commands.Imaging;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Imaging;

namespace Miletia.Adapter.Windows.Imaging
{
    /// <summary>
    /// Command entry of ImagingAdapter: prepares imaging.xml for the boot-time tool, lets the OS
    /// adapter arrange the boot into it, then reboots.
    /// </summary>
    public abstract partial class ImagingAdapter
    {
        public IModel Do(ICommand<IModelCommand> command)
        {
            if (command == null)
            {
                Logger.GetLogger(this).Error("The command passed in parameters is null");
                return new ModelError { MessageNumber = 17829890, Message = "The command passed in parameters is null" };
            }
            if (command is GetImagingConfigurationCommand)
                return Configuration == null ? new ImagingModel() : Configuration.GetImagingModel();
            var imagingCommand = command as ImagingCommand;
            if (imagingCommand == null)
            {
                Logger.GetLogger(this).Error("The command passed in parameters is not supported by ImagingAdapter");
                return new ModelError { MessageNumber = 17829889, Message = "The command passed in parameters is not supported by ImagingAdapter" };
            }
            return Image(imagingCommand);
        }

        private IModel Image(ImagingCommand command)
        {
            if (command.Model == null)
                return new ImagingModel();
            if (!CheckImagingToolsFilesExist())
                return new ModelError { MessageNumber = 17829891, Message = "Imaging tools files not found" };
            if (!InitializeConfigurationFile(command))
                return new ModelError { MessageNumber = 17829892, Message = "Error during imaging configuration file initialization" };
            IModel result;
            switch (command.Model.ImageMode)
            {
                case ImageMode.CLONE:
                    result = Clone(command);
                    break;
                case ImageMode.RESET:
                    result = Reset(command);
                    break;
                case ImageMode.RESTORE:
                    result = Restore(command);
                    break;
                default:
                    return new ModelError { MessageNumber = 17829895, Message = "Image mode not supported : {0}", MessageParams = new[] { command.Model.ImageMode.ToString() } };
            }
            if (result is IModelError)
                return result;
            return Reboot() ? result : new ModelError { MessageNumber = 17829896, Message = "Error during reboot" };
        }
    }
}
