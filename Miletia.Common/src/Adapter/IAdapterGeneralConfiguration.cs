/*
 * Adapter contract that adds four operations for archive, deploy, VNC proxy and remote services.
 * Each takes a command model and returns a result model.
 */
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Adapter
{
    public interface IAdapterGeneralConfiguration : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        IModel FileArchive(IModelCommand model);
        IModel FileDeploy(IModelCommand model);
        IModel VncProxy(IModelCommand model);
        IModel RemoteServices(IModelCommand model);
    }
}
