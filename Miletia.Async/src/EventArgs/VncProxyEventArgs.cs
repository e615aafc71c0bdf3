/*
 * VNC proxy payload carrying request data that only this assembly can assign.
 */
using System;

namespace Miletia.Async.EventArgs
{
    public class VncProxyEventArgs : AsyncEventArgs
    {
        public IAsyncRequestData Data { get; internal set; }
    }
}
