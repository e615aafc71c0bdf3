/*
 * Contract for a component that starts its listeners through one call.
 */
using Miletia.Common; 
using Miletia.Common.Command;

namespace Miletia.Common.Adapter
{
    public interface IAdapterListener
    {
        void StartListeners();
    }
}
