/*
 * Extends the 2.17.4 adapter for managers at 2.17.9 and later with two computer inventory fields,
 * the manufacturer and the total physical memory. Extraction and loading delegate to the base
 * first and add these fields only on success. LoadInventory copies the memory value from a newly
 * collected computer onto the existing one.
 */
using System;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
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
    public class ManagerAdapter_2_17_9 : ManagerAdapter_2_17_4
    {
        #region Constructors

        public ManagerAdapter_2_17_9()
            : this(null)
        {

        }

        public ManagerAdapter_2_17_9(DaoTransaction transaction)
            : base(transaction)
        {
            // Replaces the 2.17.4 minimum version and rebinds the parser to this instance once the
            // base constructor has finished.
            MinVersion = new Version(2, 17, 9);
            this.Parser = new WrapParserV1(this);
        }

        #endregion

        #region Load Inventory

        protected override bool ExtractModel(ComputerPoco poco, ref ComputerSystemInformationsModel model)
        {
            bool success = base.ExtractModel(poco, ref model);
            // On base failure this returns at once, leaving the model as the base left it, without
            // the two fields below.
            if (!success)
                return false;

            model.ManufacturerOnly = poco.Manufacturer;
            model.TotalPhysicalMemory = poco.TotalPhysicalMemory;

            return true;
        }

        protected override bool LoadEntity(ComputerPoco computerPoco, ComputerSystemInformationsModel model)
        {
            bool success = base.LoadEntity(computerPoco, model);
            if (success)
            {
                // Manufacturer is filled from ManufacturerOnly, the reverse of the pair that
                // ExtractModel uses.
                computerPoco.Manufacturer = model.ManufacturerOnly;
                computerPoco.TotalPhysicalMemory = model.TotalPhysicalMemory;
            }

            return success;
        }

        protected override void LoadInventory(ComputerPoco computer, ComputerPoco newComputer)
        {
            base.LoadInventory(computer, newComputer);

            // TotalPhysicalMemory is the only field copied here beyond what the base copies.
            computer.TotalPhysicalMemory = newComputer.TotalPhysicalMemory;
        }

        #endregion
    }
}
