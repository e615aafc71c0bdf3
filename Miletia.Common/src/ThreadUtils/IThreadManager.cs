/*
 * Declares the thread callbacks, where the error variant adds the Exception. Also declares a
 * disposable manager that raises ThreadCreated plus the same lifecycle events as IThread, hands
 * out the next thread Guid and removes threads.
 */
using System;

namespace Miletia.Common.ThreadUtils
{
    public delegate void ThreadEventHandler        ( IThread thread );
    public delegate void ThreadErrorEventHandler   ( IThread thread , Exception exception );

    public interface IThreadManager : IDisposable
    {
        event ThreadEventHandler        ThreadCreated;
        event ThreadEventHandler        ThreadStarted;
        event ThreadEventHandler        ThreadSucceeded;
        event ThreadErrorEventHandler   ThreadFailed;
        event ThreadErrorEventHandler   ThreadInterrupted;
        event ThreadErrorEventHandler   ThreadAborted;
        event ThreadEventHandler        ThreadCompleted;
        Guid   GetNextId  ( );
        void   Remove     ( IThread thread );
    }
}
