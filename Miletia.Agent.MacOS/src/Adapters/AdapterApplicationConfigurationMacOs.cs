/*
 * Supplies the macOS application-configuration adapter, which adds no behaviour and passes its
 * executor straight to the Unix base.
 */
using Miletia.Agent.Unix.Adapters;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Models;

namespace Miletia.Agent.MacOS.Adapters
{
    public class AdapterApplicationConfigurationMacOs : AdapterApplicationConfigurationUnix
    {
        public AdapterApplicationConfigurationMacOs(IExecutor executor) : base(executor) { }
    }
}
