/*
 * Landing page payload whose IP address is set only inside this assembly.
 */
using System;

namespace Miletia.Async.EventArgs
{
    public class LandingPageEventArgs : AsyncEventArgs
    {
        public String Hostname { get; set; }

        public String IpAddress { get; internal set; }
    }
}
