/*
 * Serializable detail view of an update, adding mandatory and user-input flags plus category and
 * CVE string arrays to the grid fields it inherits.
 */
using System;

namespace Miletia.Dao.Models.PatchManagement.WindowsUpdate
{
    [Serializable]
    public class UpdateDetailModel : UpdateGridModel
    {
		public bool IsMandatory { get; set; }
		public bool CanRequestUserInput { get; set; }
		public string[] Categories { get; set; }
        public string[] CVEs { get; set; }
	}
}
