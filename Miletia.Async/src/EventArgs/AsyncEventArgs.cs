/*
 * Empty base class for every event payload; ISubscription<T> requires it.
 */
using System;

namespace Miletia.Async.EventArgs
{
    public class AsyncEventArgs
    {
    }
}
