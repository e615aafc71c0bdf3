/*
 * Declares operations to stop, update and enable agent VNC connections, with updates and enabling
 * keyed by a repeater id.
 */
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.VncSecureEngine
{
    public interface IVncSecureEngine
    {
        bool StopConnection(IDaoContext daoContext, AgentPoco agent, bool force = false);

        void UpdateVnc(IDaoContext daoContext, string repeaterId, AgentPoco agent);

        void EnableConnection(string repeaterId);
    }
}
