/*
 * Patch management template. Three of its columns drive the automatic steps: LastUpdatesCheckDate
 * adds IsCheckingUpdates, LastUpdatesCheckStatus adds LastUpdatesCheckError, and
 * TotalAvailableUpdates adds AvailableUpdates. The first two hidden helpers are removed again once
 * their driving column is taken out.
 */
using System;
using System.Collections.Generic;
using Miletia.ReportingEngine.Query;

namespace Miletia.ReportingEngine.Templates
{
    [Serializable]
    public class DevicesListPatchManagementQuery : DevicesListBaseQuery
    {
        /// <summary>
        /// Passed to the base constructor, where it becomes QueryIdentifier.
        /// </summary>
        public const string Identifier = "QueryTemplate_DevicesListPatchManagement";

        /// <summary>
        /// Query model
        /// </summary>
        public DevicesListPatchManagementQuery()
            : base(Identifier)
        {
            // Set properties visible on the report logic list and the thumbnail of report
            Properties.AddRange(new List<QueryProperty>
            {
                new QueryProperty("IsOnline"),
                new QueryProperty("MachineName"),
                new QueryProperty("Inventory.OperatingSystem.OsName"),
                new QueryProperty("PatchManagementEnabled"),
                new QueryProperty("LastUpdatesCheckDate"),
                new QueryProperty("LastUpdatesCheckStatus"),
                new QueryProperty("TotalAvailableUpdates")
            });
        }
    }
}
