/*
 * Maps between RequestEntity values and the POCO types they stand for, in both directions.
 */
using System;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.Models.WebService;

namespace Miletia.Manager.Common.Utils
{
    public class EntityUtils
    {
        /// <summary>
        /// Agent, Request and Incident map to AgentPulsePoco, RequestPoco and
        /// IncidentManagementPoco. Any other value returns null.
        /// </summary>
        public static Type GetType(RequestEntity entity)
        {
            Type type = null;
            switch (entity)
            {
                case RequestEntity.Agent:
                    {
                        type = typeof(AgentPulsePoco);
                        break;
                    }

                case RequestEntity.Request:
                    {
                        type = typeof(RequestPoco);
                        break;
                    }

                case RequestEntity.Incident:
                    {
                        type = typeof(IncidentManagementPoco);
                        break;
                    }
            }

            return type;
        }

        /// <summary>
        /// Any other type, null included, falls back to Agent, the same result as AgentPulsePoco.
        /// For the three mapped values, GetEntity(GetType(x)) gives x back.
        /// </summary>
        public static RequestEntity GetEntity(Type entity)
        {
            RequestEntity type = RequestEntity.Agent;
            if (entity == typeof(AgentPulsePoco))
            {
                type = RequestEntity.Agent;
            }
            else if (entity == typeof(RequestPoco))
            {
                type = RequestEntity.Request;
            }
            else if (entity == typeof(IncidentManagementPoco))
            {
                type = RequestEntity.Incident;
            }
            return type;
        }
    }
}
