/*
 * Holds two flags, DoInventory and DoConfiguration, next to an export model for each from the
 * profile management namespace, plus the message fields.
 */
using System;
using Miletia.Common.Models.ProfilManagement;

namespace Miletia.Common.Models.Common
{
    [Serializable]
    public class GenerateInventoryModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String Message { get; set; }

        public String[] MessageParams { get; set; }

        public Boolean DoInventory { get; set; }

        public Boolean DoConfiguration { get; set; }

        /// <summary>
        /// Set apart from DoInventory; nothing in this class ties a flag to its export model.
        /// </summary>
        public ExportInventoryModel ExportInventoryModel { get; set; }

        public ExportConfigurationModel ExportConfigurationModel { get; set; }
    }
}
