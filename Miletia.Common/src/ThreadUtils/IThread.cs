/*
 * A managed thread handle. It raises lifecycle events for start, success, failure, interruption,
 * abort and completion, and exposes an id, a name, an optional identifier, its running state and
 * elapsed time. Abort and Stop are each bounded by a timeout and return a bool.
 */
using System;

namespace Miletia.Common.ThreadUtils
{
    public interface IThread : IDisposable
    {
        event ThreadEventHandler ThreadStarted;
        event ThreadEventHandler ThreadSucceeded;
        event ThreadErrorEventHandler ThreadFailed;
        event ThreadErrorEventHandler ThreadInterrupted;
        event ThreadErrorEventHandler ThreadAborted;
        event ThreadEventHandler ThreadCompleted;
        Guid    Id          { get; }
        string  Name        { get; }
        int?    Identifier  { get; }
        bool    IsRunning   { get; }
        TimeSpan ElapsedTime { get; }
        bool Abort ( TimeSpan timeout );
        bool Stop  ( TimeSpan timeout );
    }
}
