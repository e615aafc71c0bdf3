using System;
using System.Diagnostics;
using System.Threading;
using Miletia.Common.Logging;

namespace Miletia.Common.ThreadUtils
{
    /// <summary>
    /// Named thread that raises its lifecycle events and can be started again once it has
    /// completed.
    /// </summary>
    public abstract class ThreadBase : IThread
    {
        private readonly bool      _isBackground;
        private readonly Stopwatch _watch = new Stopwatch ( );
        private readonly object    _locker = new object ( );
        private Thread             _thread;
        private volatile bool      _isRunning;

        public event ThreadEventHandler        ThreadStarted;
        public event ThreadEventHandler        ThreadSucceeded;
        public event ThreadErrorEventHandler   ThreadFailed;
        public event ThreadErrorEventHandler   ThreadInterrupted;
        public event ThreadErrorEventHandler   ThreadAborted;
        public event ThreadEventHandler        ThreadCompleted;

        protected ThreadBase ( Guid id , string name , bool isBackground )
        {
            Id            = id;
            Name          = name;
            _isBackground = isBackground;
        }

        public Guid     Id          { get; }
        public string   Name        { get; }
        public int?     Identifier  => _thread?.ManagedThreadId;
        public bool     IsRunning   => _isRunning;
        public TimeSpan ElapsedTime => _watch.Elapsed;

        /// <summary>
        /// Runs the body on a new thread; with waitForStart the caller returns only once the body
        /// has begun. Starting a thread that is still running throws.
        /// </summary>
        protected void Run ( Action body , bool waitForStart )
        {
            lock ( _locker )
            {
                if ( _isRunning )
                {
                    throw new InvalidOperationException ( $"The thread {Name} is already running" );
                }
                _isRunning = true;
                var started = new ManualResetEvent ( false );
                _thread = new Thread ( ( ) => Execute ( body , started ) ) { Name = Name , IsBackground = _isBackground };
                _thread.Start ( );
                if ( waitForStart )
                {
                    started.WaitOne ( );
                }
            }
        }

        private void Execute ( Action body , ManualResetEvent started )
        {
            _watch.Restart ( );
            started.Set ( );
            try
            {
                ThreadStarted?.Invoke ( this );
                body ( );
                _watch.Stop ( );
                ThreadSucceeded?.Invoke ( this );
            }
            catch ( ThreadAbortException exception )
            {
                Thread.ResetAbort ( );
                ThreadAborted?.Invoke ( this , exception );
            }
            catch ( ThreadInterruptedException exception )
            {
                ThreadInterrupted?.Invoke ( this , exception );
            }
            catch ( Exception exception )
            {
                Logger.GetLogger ( this ).Error ( $"The thread {Name} failed" , exception );
                ThreadFailed?.Invoke ( this , exception );
            }
            finally
            {
                _watch.Stop ( );
                _isRunning = false;
                ThreadCompleted?.Invoke ( this );
            }
        }

        public bool Abort ( TimeSpan timeout )
        {
            var thread = _thread;
            if ( thread == null || !_isRunning )
            {
                return true;
            }
            thread.Abort ( );
            return thread.Join ( timeout );
        }

        /// <summary>
        /// Interrupts the thread when it waits or sleeps, and waits for it to end.
        /// </summary>
        public bool Stop ( TimeSpan timeout )
        {
            var thread = _thread;
            if ( thread == null || !_isRunning )
            {
                return true;
            }
            thread.Interrupt ( );
            return thread.Join ( timeout );
        }

        public void Dispose ( )
        {
            Abort ( TimeSpan.FromSeconds ( 5 ) );
            ThreadManager.Instance.Remove ( this );
        }
    }

    public class ThreadX : ThreadBase
    {
        private readonly Action _action;

        public ThreadX ( Guid id , Action action , string name , bool isBackground ) : base ( id , name , isBackground )
        {
            _action = action;
        }

        public void Start ( bool waitForStart = false )
        {
            Run ( _action , waitForStart );
        }
    }

    public class ThreadX<T> : ThreadBase
    {
        private readonly Action<T> _action;

        public ThreadX ( Guid id , Action<T> action , string name , bool isBackground ) : base ( id , name , isBackground )
        {
            _action = action;
        }

        public void Start ( T argument , bool waitForStart = false )
        {
            Run ( ( ) => _action ( argument ) , waitForStart );
        }
    }
}
