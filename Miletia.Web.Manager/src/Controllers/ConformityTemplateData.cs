/*
 * Holds one conformity template's figures as settable properties. Nothing here derives Compliance
 * from NbDevices or CompliantDevices, so callers must keep the three consistent.
 */
using System.Collections.Generic;

namespace Miletia.Web.Manager.Controllers
{
    public class ConformityTemplateData
    {
        public int Id { get; set; }
        public double Compliance { get; set; }
        public bool IsCalculating { get; set; }
        /// <summary>
        /// Null until a caller assigns a list.
        /// </summary>
        public IList<int> Groups { get; set; }
        public int NbDevices { get; set; }
        public int CompliantDevices { get; set; }
        public bool Initialized { get; set; }
        public bool CanBeDeleted { get; set; }
    }
}
