using System;

namespace Miletia.Common
{
    public class DisplayNetworkAvailabilityEventArgs : EventArgs
    {
        public bool IsAvailable { get; set; }
    }
}
