/*
 * Describes one installed hotfix with its id, name, old and new versions, installer and
 * description. InstalledOn is also a string, so no date parsing or format check happens in this
 * model.
 */
using System;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class QfeModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string HotFixId { get; set; }
        public string Name { get; set; }
        public string OldVersion { get; set; }
        public string NewVersion { get; set; }
        public string InstalledBy { get; set; }
        public string InstalledOn { get; set; }
        public string Description { get; set; }
        public string Message { get; set; }
    }
}
