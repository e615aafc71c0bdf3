/*
 * Adapter contract that adds one configuration operation taking a command model and returning a
 * result model.
 */
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Adapter
{
    public interface IAdapterDeviceConfiguration : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        IModel ConfigurationFtpUpdate(IModelCommand model);
    }
}
