/*
 * Extends the 2.12.0 adapter for managers at 2.17.4 and later by carrying the agent's ProductName
 * between AgentInfo and AgentPoco. Both overrides let the base mapping run first and copy
 * ProductName only when it succeeded, so a failed base mapping leaves the field untouched.
 */
using System;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain;
using Miletia.Common.Models.Inventory;
using System.Web.Script.Serialization;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Agent;

namespace Miletia.Dao.Adapter.Manager
{
    public class ManagerAdapter_2_17_4 : ManagerAdapter_2_12_0
    {
        #region Private Variables

        /// <summary>
        /// Hides the inherited JsonSerializer property. Code in this class refers to this one,
        /// while inherited methods use the instance set by the 2.12.0 constructor.
        /// </summary>
        protected JavaScriptSerializer JsonSerializer { get; private set; }

        #endregion


        #region Constructors

        public ManagerAdapter_2_17_4()
            : this(null)
        {
            JsonSerializer=new JavaScriptSerializer();
        }

        public ManagerAdapter_2_17_4(DaoTransaction transaction)
            : base(transaction)
        {
            // Runs after the 2.12.0 constructor, so the minimum version becomes 2.17.4 and the
            // parser is rebound to this instance.
            MinVersion = new Version(2, 17, 4);
            this.Parser = new WrapParserV1(this);
            JsonSerializer = new JavaScriptSerializer();
        }

        #endregion



        #region Load Agent

        protected override bool ExtractModel(AgentPoco agentPoco, ref AgentInfo agentInfo)
        {
            bool success = base.ExtractModel(agentPoco, ref agentInfo);

            if (success)
            {
               agentInfo.ProductName = agentPoco.ProductName;
            }

            return success;
        }

        protected override bool LoadEntity(AgentPoco agentPoco, AgentInfo agentInfo)
        {
            bool success = base.LoadEntity(agentPoco, agentInfo);

            if (success)
            {
                agentPoco.ProductName = agentInfo.ProductName;
            }

            return success;
        }

        #endregion
    }
}
