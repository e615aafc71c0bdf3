using System;
using System.Collections.Generic;

namespace Miletia.Common.ThreadUtils
{
    /// <summary>
    /// Creates named threads, keeps the ones not yet completed and raises the lifecycle events of
    /// every thread it made.
    /// </summary>
    public sealed class ThreadManager : IThreadManager
    {
        public static readonly ThreadManager Instance = new ThreadManager ( );

        private readonly List<IThread> _threads = new List<IThread> ( );

        public event ThreadEventHandler        ThreadCreated;
        public event ThreadEventHandler        ThreadStarted;
        public event ThreadEventHandler        ThreadSucceeded;
        public event ThreadErrorEventHandler   ThreadFailed;
        public event ThreadErrorEventHandler   ThreadInterrupted;
        public event ThreadErrorEventHandler   ThreadAborted;
        public event ThreadEventHandler        ThreadCompleted;

        /// <summary>
        /// The thread runs the action each time it is started.
        /// </summary>
        public static ThreadX CreateThread ( Action action , string name , bool isBackground = false )
        {
            return Instance.Register ( new ThreadX ( Instance.GetNextId ( ) , action , name , isBackground ) );
        }

        /// <summary>
        /// The thread runs the action with the argument given to each Start.
        /// </summary>
        public static ThreadX<T> CreateThread<T> ( Action<T> action , string name , bool isBackground = false )
        {
            return Instance.Register ( new ThreadX<T> ( Instance.GetNextId ( ) , action , name , isBackground ) );
        }

        public Guid GetNextId ( )
        {
            return Guid.NewGuid ( );
        }

        public void Remove ( IThread thread )
        {
            lock ( _threads )
            {
                _threads.Remove ( thread );
            }
        }

        /// <summary>
        /// Disposing aborts the threads still running.
        /// </summary>
        public void Dispose ( )
        {
            IThread[] threads;
            lock ( _threads )
            {
                threads = _threads.ToArray ( );
            }
            foreach ( var thread in threads )
            {
                thread.Dispose ( );
            }
        }

        private TThread Register<TThread> ( TThread thread ) where TThread : IThread
        {
            lock ( _threads )
            {
                _threads.Add ( thread );
            }
            thread.ThreadStarted     += t => ThreadStarted?.Invoke ( t );
            thread.ThreadSucceeded   += t => ThreadSucceeded?.Invoke ( t );
            thread.ThreadFailed      += ( t , e ) => ThreadFailed?.Invoke ( t , e );
            thread.ThreadInterrupted += ( t , e ) => ThreadInterrupted?.Invoke ( t , e );
            thread.ThreadAborted     += ( t , e ) => ThreadAborted?.Invoke ( t , e );
            thread.ThreadCompleted   += t =>
            {
                Remove ( t );
                ThreadCompleted?.Invoke ( t );
            };
            ThreadCreated?.Invoke ( thread );
            return thread;
        }
    }
}
