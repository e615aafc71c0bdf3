/*
 * Conformity event payload that lists the identifiers of the affected templates.
 */
using Miletia.Async.EventArgs;
using System;

namespace Miletia.Async.EventArgs
{
    public class ConformityEventArgs : AsyncEventArgs
    {
        public int [] Templates { get; set; }
    }
}
