/*
 * Logout payload whose redirection URL is set only inside this assembly.
 */
using System;

namespace Miletia.Async.EventArgs
{
    public class ForceLogoutEventArgs : AsyncEventArgs
    {
        public String RedirectionUrl { get; internal set; }
    }
}
