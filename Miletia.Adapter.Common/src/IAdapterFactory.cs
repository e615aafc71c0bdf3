/*
 * Declares the factory through which callers get the common adapter object for an executor and the
 * loaded adapters keyed by Guid.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Adapter;
using Miletia.Common.Logging;
using Miletia.Common.Plugin;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Common
{
    /// <summary>
    /// Factory to manager all adapter used.
    /// </summary>
    public interface IAdapterFactory
    {
        IAdapterCommon GetAdapterCommon(IExecutor executor);
        IDictionary<Guid, IAdapter> GetLoadedAdapters(IExecutor agentService);
    }
}
