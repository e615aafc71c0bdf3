/*
 * Holds three counts for one TemplateId: Finished, Failed and Published.
 */
using Miletia.Common;
using Miletia.Manager.Common.Models.WebService;

namespace Miletia.Manager.Common.Models.Library
{
    public class TemplateStatistics
    {
        public int TemplateId { get; set; }
        public int Finished { get; set; }
        public int Failed { get; set; }
        public int Published { get; set; }
    }
}
