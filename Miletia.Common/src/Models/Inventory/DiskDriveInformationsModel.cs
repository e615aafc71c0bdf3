/*
 * Serializable command payload describing one disk drive; it implements IModelCommand directly
 * instead of deriving from HardwareModel.
 */
using System;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class DiskDriveInformationsModel : IModelCommand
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
        /// Sizes are kept as strings, so any number format or unit comes from whoever fills the
        /// model; nothing here parses or checks them.
        /// </summary>
        public string DiskSize { get; set; }

        public string DiskFree { get; set; }

        public string Status { get; set; }

        public string Message { get; set; }

        public string Model { get; set; }

        public string Manufacturer { get; set; }

        public string Signature { get; set; }

        public string TotalHeads { get; set; }
    }
}
