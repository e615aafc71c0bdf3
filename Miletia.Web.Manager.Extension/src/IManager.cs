/*
 * Gives extensions access to the pulse engine and loaded extensions.
 */
using Miletia.Engine.Pulse;

namespace Miletia.Web.Manager.Extension
{
    public interface IManager
    {

        PulseEngine PulseEngine { get; }
        IExtensionLoader Extensions { get; }
    }
}
