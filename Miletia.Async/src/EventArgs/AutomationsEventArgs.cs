/*
 * Event payload that lists the identifiers of the affected automations.
 */
using System;

namespace Miletia.Async.EventArgs
{
    public class AutomationsEventArgs : AsyncEventArgs
    {
        public int[] Automations { get; set; }
    }
}
