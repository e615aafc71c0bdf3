/*
 * Holds the result data of GetUniqueGuidCommand: a message number, parameters and text, plus
 * MachineGuid and MacAddressGuid.
 */
using System;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class UniqueGuidModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public Guid MachineGuid { get; set; }
        public Guid MacAddressGuid { get; set; }
    }
}
