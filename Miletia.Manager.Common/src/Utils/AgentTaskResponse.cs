/*
 * Pairs an agent identifier with an untyped response object.
 */
using System;

namespace Miletia.Manager.Common.Utils
{
    public class AgentTaskResponse
    {
        public Guid AgentIdentifier;

        public object Response;
    }
}
