/*
 * Patch management event payload that names a single group by its identifier.
 */
using Miletia.Async.EventArgs;
using System;

namespace Miletia.Async.EventArgs
{
    public class PatchManagementGroupEventArgs : AsyncEventArgs
    {
        public Int32 GroupId { get; set; }
    }
}
