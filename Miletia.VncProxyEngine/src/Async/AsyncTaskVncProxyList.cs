/*
 * Carries the proxy sessions of one user as the payload of a RequestVncProxyList push.
 * VncProxyManager fills VncProxyList for each user separately.
 */
using System;
using System.Collections.Generic;
using Miletia.Async;
using Miletia.Async.Tasks;

namespace Miletia.VncProxyEngine.Async
{
    public class AsyncTaskVncProxyList : AsyncTask
    {
        public override AsyncEventType Type
        {
            get
            {
                return AsyncEventType.RequestVncProxyList;
            }
        }

        public IList<VncProxy> VncProxyList { get; set; }
    }
}
