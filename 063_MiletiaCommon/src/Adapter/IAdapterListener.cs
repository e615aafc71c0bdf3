using Miletia.Common; 
using Miletia.Common.Command;
using Miletia.Common.Network;

namespace Miletia.Common.Adapter
{
    /// <summary>
    /// Adapters that expose listeners start them through StartListeners.
    /// </summary>
    public interface IAdapterListener
    {
        void StartListeners();
    }
}
