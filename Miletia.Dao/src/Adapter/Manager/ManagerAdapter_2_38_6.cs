/*
 * Adds the operating-system language to the agent mapping inherited from ManagerAdapter_2_31_6.
 * Both overrides let the base do its mapping first, then copy OsLanguage in the same direction and
 * pass the base result on unchanged. The constructor stamps version 2.38.6 and installs a parser
 * bound to this adapter.
 */
using System;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Models.Inventory;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Inventory;
using Miletia.Manager.Common.Models;

namespace Miletia.Dao.Adapter.Manager
{
	public class ManagerAdapter_2_38_6 : ManagerAdapter_2_31_6
	{
        public ManagerAdapter_2_38_6() : this(null)
        {
        }

        public ManagerAdapter_2_38_6(DaoTransaction transaction) : base(transaction)
        {
            MinVersion = new Version(2, 38, 6);

            Parser = new WrapParserV1(this);
        }

        /// <summary>
        /// OsLanguage is copied whatever the base returns, so a false result can still leave this
        /// field updated.
        /// </summary>
        protected override bool LoadEntity(AgentPoco poco, AgentInfo model)
        {
            bool isOk = base.LoadEntity(poco, model);

            poco.OsLanguage = model.OsLanguage;

            return isOk;
        }

        /// <summary>
        /// model is read after the base call, so OsLanguage lands on whichever instance the base
        /// left in the ref argument.
        /// </summary>
        protected override bool ExtractModel(AgentPoco poco, ref AgentInfo model)
        {
            bool isOk = base.ExtractModel(poco, ref model);

            model.OsLanguage = poco.OsLanguage;

            return isOk;
        }
    }
}
