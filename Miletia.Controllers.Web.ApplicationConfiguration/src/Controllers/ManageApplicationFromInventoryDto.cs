/*
 * Plain data carrier with no logic, holding package details, target agent Guids and an integer
 * AppId.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Controllers.Web.ApplicationConfiguration.Controllers
{
    public class ManageApplicationFromInventoryDto
    {
        public String PackageIdentifier { get; set; }
        public String PackageVersion { get; set; }
        public String PackageName { get; set; }
        public String PackagePublisher { get; set; }
        /// <summary>
        /// Null unless set, because no default list is created.
        /// </summary>
        public List<Guid> AgentIds { get; set; }

        public int AppId { get; set; }

    }
}
