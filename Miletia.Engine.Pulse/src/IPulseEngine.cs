/*
 * Contract for attaching and detaching observers and ticking them on demand.
 */
using System;

namespace Miletia.Engine.Pulse
{
    public interface IPulseEngine
    {
        void Attach(IPulseObserver observer);

        void Detach(IPulseObserver observer);

        void Notify();

        void Notify(Type observerType);
    }
}
