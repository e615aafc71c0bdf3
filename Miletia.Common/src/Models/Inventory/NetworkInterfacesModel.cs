using System;
using System.Collections.Generic;
using Miletia.Common.Command;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// Collection of network interfaces that is itself a list, so the message fields travel
    /// alongside the items.
    /// </summary>
    [Serializable]
    public class NetworkInterfacesModel : List<NetworkInterfaceModel>, IModelList<NetworkInterfaceModel>, IModelCommand
    {
        /// <summary>
        ///     Gets or Sets MessageNumber
        /// </summary>
        public int MessageNumber { get; set; }
        /// <summary>
        ///     Gets or Sets MessageParams
        /// </summary>
        public string[] MessageParams { get; set; }

        /// <summary>
        /// Message shared by the whole collection, not by each interface.
        /// </summary>
        public string Message { get; set; }
    }
}
