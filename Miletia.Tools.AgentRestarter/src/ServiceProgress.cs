using System;

namespace Miletia.Tools.AgentRestarter
{
    /// <summary>
    /// Start progress a service reports: its checkpoint rises while it works and its wait hint is
    /// the time in milliseconds it expects before the next rise.
    /// </summary>
    internal struct ServiceProgress
    {
        public UInt32 CheckPoint;
        public UInt32 WaitHint;
    }
}
