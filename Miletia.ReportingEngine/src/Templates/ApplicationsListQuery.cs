/*
 * Builds a fixed report query over installed applications. Rows are grouped by application name,
 * version and publisher, and each group carries a count of Id labelled NbAgents. The query sorts
 * by name in ascending order. The constructor takes no arguments and sets Properties, Filter and
 * Orders, so every instance describes the same query.
 */
using System.Collections.Generic;
using Miletia.Common;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;

namespace Miletia.ReportingEngine.Templates
{


    /// <summary>
    /// Liste des applications installées
    /// </summary>
    [System.Serializable]
    public class ApplicationsListQuery : ReportingQuery
    {
        public const string Identifier = "QueryTemplate_ApplicationsList";

        public ApplicationsListQuery() : base(Identifier)
        {
            // The Name group is the only entry here flagged IdForCount. The count expression is a
            // plain QueryProperty with its own label, not a QueryGroup.
            Properties = new List<QueryProperty>()
            {
                new QueryGroup("Inventory.ApplicationsInstalled.Name"){ IdForCount = true },
                new QueryGroup("Inventory.ApplicationsInstalled.Version"),
                new QueryGroup("Inventory.ApplicationsInstalled.Publisher"),
                new QueryProperty("count(Id)", "NbAgents")
            };

            // Keeps rows whose EnrollementState equals "1" and adds an AgentIdentifier comparison
            // against a fixed identifier with Inverse set.
            Filter =
                new QueryFilterAnd()
                {
                    Left = new QueryValueFilter()
                    {
                        Property = "EnrollementState",
                        Value = "1"
                    },
                    Right = new QueryValueFilter()
                    {
                        Property = "AgentIdentifier",
                        Value = "ffffffff-ffff-ffff-ffff-ffffffffffff",
                        Inverse = true
                    }
                };

            Orders = new List<QueryOrder>()
            {
                new QueryOrder(){ Property = "Inventory.ApplicationsInstalled.Name", OrderType = QueryOrder.Type.Ascending }
            };
        }
    }
}
