/*
 * Extends the computer mapping with the TPM version. ExtractModel and LoadEntity add TpmVersion
 * only when the base mapping succeeds. LoadInventory first lets the base merge a newly received
 * computer record into the existing one, then copies TpmVersion across.
 */
using System;
using Miletia.Common.Models.Inventory;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.Dao.Adapter.Manager
{
	public class ManagerAdapter_2_38_7 : ManagerAdapter_2_38_6
	{
        public ManagerAdapter_2_38_7() : this(null)
        {
        }

        public ManagerAdapter_2_38_7(DaoTransaction transaction) : base(transaction)
        {
            MinVersion = new Version(2, 38, 7);

            Parser = new WrapParserV1(this);
        }

        /// <summary>
        /// On a base failure this returns false at once, so TpmVersion is not read from the poco.
        /// </summary>
        protected override bool ExtractModel(ComputerPoco poco, ref ComputerSystemInformationsModel model)
        {
            if (!base.ExtractModel(poco, ref model))
            {
                return false;
            }

            model.TpmVersion = poco.TpmVersion;

            return true;
        }

        /// <summary>
        /// The base result is returned unchanged; TpmVersion is written only when it is true.
        /// </summary>
        protected override bool LoadEntity(ComputerPoco computerPoco, ComputerSystemInformationsModel model)
        {
            bool isOk = base.LoadEntity(computerPoco, model);

            if (isOk)
            {
                computerPoco.TpmVersion = model.TpmVersion;
            }

            return isOk;
        }

        /// <summary>
        /// The base merge runs first, so this copy is the last write to TpmVersion.
        /// </summary>
        protected override void LoadInventory(ComputerPoco computer, ComputerPoco newComputer)
        {
            base.LoadInventory(computer, newComputer);

            computer.TpmVersion = newComputer.TpmVersion;
        }
    }
}
