using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Adapter
{
    /// <summary>
    /// Each direction accepts either a transfer command or a bare transfer model.
    /// </summary>
    public interface IAdapterTransfer : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        #region Upload

        IModel UploadFile(ICommandTransfer<IModelTransfer> command);

        /// <summary>
        /// Upload a file
        /// </summary>
        /// <param name="model">The transfer to perform</param>
        IModel UploadFile(IModelTransfer model);
        

        #endregion

        #region Download

        IModel DownloadFile(ICommandTransfer<IModelTransfer> command);

        /// <summary>
        /// Download a file
        /// </summary>
        /// <param name="model">The transfer to perform</param>
        IModel DownloadFile(IModelTransfer model);

        #endregion

    }
}
