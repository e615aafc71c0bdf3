/*
 * Reads firewall rules stored as a JSON array in the Rules column of wp_firewall and returns them
 * as FirewallRuleModel objects. Both Get overloads pick the SQL Server or MySQL text by
 * DialectExtensions.IsMySqlDialect, append the shared GROUP BY and ORDER BY, run it as a native
 * query on the inherited session, and hand the raw rows to GenerateFirewallRuleModel. The SQL
 * flattens each rule's four address and port lists into one row per combination of items. It then
 * regroups those rows by the scalar rule fields, joining the list items with commas. The C# side
 * splits those strings back apart and removes duplicates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Logging;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Dao.Dialect;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Dao.Repository.Common
{
    /// <summary>
    /// Provides read operations for firewall rules.
    /// </summary>
    public class DaoFirewall : DaoBase<FirewallPoco, int>
    {
        /// <summary>
        /// The SQL query for selecting firewall rule properties.
        /// </summary>
        private const string BASE_QUERY = @"SELECT Action, Direction, IsEnable, Name, LocalPortType, Profiles, Protocol, Scope, string_agg(c.LocalAddress, ',') LocalAddresses, string_agg(b.LocalPort, ',') LocalPorts, string_agg(d.RemoteAddress, ',') RemoteAddresses, string_agg(e.RemotePort, ',') RemotePorts, ClassicApp, WinStoreApp, Type
                FROM wp_firewall
                CROSS APPLY OPENJSON(Rules)
                WITH (
                    Name NVARCHAR(max) '$.Name',
                    IsEnable bit '$.IsEnable',
                    Action int '$.Action',
                    Direction int  '$.Direction',
                    LocalPortType int '$.LocalPortType',
                    Profiles int '$.Profiles',
                    Protocol int '$.Protocol',
                    Scope int '$.Scope',
                    ClassicApp NVARCHAR(max) '$.ClassicApp',
	                WinStoreApp NVARCHAR(max) '$.WinStoreApp',
                    Type int '$.Type',
                    LocalPorts NVARCHAR(max) as JSON,
                    LocalAddresses NVARCHAR(max) as JSON,
                    RemoteAddresses NVARCHAR(max) as JSON,
                    RemotePorts NVARCHAR(max) as JSON
                    ) as a
                    OUTER APPLY OPENJSON(a.LocalPorts)
                WITH(
                    LocalPort nvarchar(max) '$'
                    ) as b
                    OUTER APPLY OPENJSON(a.LocalAddresses)
                WITH(
                    LocalAddress nvarchar(max) '$'
                    ) as c
                    OUTER APPLY OPENJSON(a.RemoteAddresses)
                WITH(
                    RemoteAddress nvarchar(max) '$'
                    ) as d
                    OUTER APPLY OPENJSON(a.RemotePorts)
                WITH(
                    RemotePort nvarchar(max) '$'
                    ) as e ";
        /// <summary>
        /// BASE_QUERY for MySQL, which has no OPENJSON or string_agg: JSON_TABLE reads the rules,
        /// a NESTED PATH each list, and GROUP_CONCAT joins the list items by commas.
        /// </summary>
        private const string BASE_QUERY_MYSQL = @"SELECT Action, Direction, IsEnable, Name, LocalPortType, Profiles, Protocol, Scope, GROUP_CONCAT(LocalAddress) LocalAddresses, GROUP_CONCAT(LocalPort) LocalPorts, GROUP_CONCAT(RemoteAddress) RemoteAddresses, GROUP_CONCAT(RemotePort) RemotePorts, ClassicApp, WinStoreApp, Type
                FROM wp_firewall, JSON_TABLE(Rules, '$[*]' COLUMNS (
                    Name TEXT PATH '$.Name',
                    IsEnable BOOLEAN PATH '$.IsEnable',
                    Action INT PATH '$.Action',
                    Direction INT PATH '$.Direction',
                    LocalPortType INT PATH '$.LocalPortType',
                    Profiles INT PATH '$.Profiles',
                    Protocol INT PATH '$.Protocol',
                    Scope INT PATH '$.Scope',
                    ClassicApp TEXT PATH '$.ClassicApp',
                    WinStoreApp TEXT PATH '$.WinStoreApp',
                    Type INT PATH '$.Type',
                    NESTED PATH '$.LocalPorts[*]' COLUMNS (LocalPort TEXT PATH '$'),
                    NESTED PATH '$.LocalAddresses[*]' COLUMNS (LocalAddress TEXT PATH '$'),
                    NESTED PATH '$.RemoteAddresses[*]' COLUMNS (RemoteAddress TEXT PATH '$'),
                    NESTED PATH '$.RemotePorts[*]' COLUMNS (RemotePort TEXT PATH '$'))) a ";
        /// <summary>
        /// The SQL query for selecting firewall rule group-by.
        /// </summary>
        private const string BASE_GROUPBY = @" GROUP BY Name, IsEnable, Action, Direction, LocalPortType, Profiles, Protocol, Scope, ClassicApp, WinStoreApp, Type";
        /// <summary>
        /// The SQL query for selecting firewall rule order-by.
        /// </summary>
        private const string BASE_ORDERBY = @" ORDER BY Name";

        /// <summary>
        /// Initializes a new instance of the <see cref="DaoFirewall"/> class.
        /// </summary>
        /// <param name="transaction">The transaction to participate in.</param>
        public DaoFirewall(DaoTransaction transaction)
            : base(transaction, null)
        {
        }

        /// <summary>
        /// Gets all firewall rules.
        /// </summary>
        public virtual IList<FirewallRuleModel> Get()
        {
            // Stays null if the query or mapping throws, so callers get null on failure but an
            // empty list when no rule exists.
            IList<FirewallRuleModel> firewallRuleModels = null;

            try
            {
                // The GROUP BY must follow the FROM and APPLY clauses and come before ORDER BY.
                // Both dialect queries select the same fifteen columns in the same order, which
                // GenerateFirewallRuleModel reads by index.
                string queryString = $"{(DialectExtensions.IsMySqlDialect ? BASE_QUERY_MYSQL : BASE_QUERY)}{BASE_GROUPBY}{BASE_ORDERBY}";

                // With no entity mapping, each row is read as an object[] of the selected columns.
                IList list = session.CreateSQLQuery(queryString).List();

                firewallRuleModels = GenerateFirewallRuleModel(list);
            }
            catch (Exception ex)
            {
                // Any failure, including a cast error while mapping, is logged and not rethrown.
                Logger.GetLogger(this).Error(ex);
            }

            // Null after an error, otherwise one model per grouped rule.
            return firewallRuleModels;
        }

        /// <summary>
        /// Gets the firewall rules of one record.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public virtual IList<FirewallRuleModel> Get(int id)
        {
            IList<FirewallRuleModel> firewallRuleModels = null;

            try
            {
                // On SQL Server the id is written into the text as a number. The WHERE must come
                // before the shared GROUP BY so that only that record's rules are grouped.
                string queryString = $"{BASE_QUERY} WHERE Id = {id.ToString()}{BASE_GROUPBY}{BASE_ORDERBY}";

                // The MySQL branch builds its own text and binds id as the :id parameter, so
                // queryString is only used by the SQL Server branch.
                IList list = DialectExtensions.IsMySqlDialect
                    ? session.CreateSQLQuery($"{BASE_QUERY_MYSQL} WHERE Id = :id{BASE_GROUPBY}{BASE_ORDERBY}").SetParameter("id", id).List()
                    : session.CreateSQLQuery(queryString).List();

                firewallRuleModels = GenerateFirewallRuleModel(list);
            }
            catch (Exception ex)
            {
                // As in Get(), an error leaves the result null.
                Logger.GetLogger(this).Error(ex);
            }

            return firewallRuleModels;
        }

        /// <summary>
        /// Generates the firewall rule model.
        /// </summary>
        /// <param name="list">The list.</param>
        private static IList<FirewallRuleModel> GenerateFirewallRuleModel(IList list)
        {
            // An empty row list yields an empty, non-null list.
            IList<FirewallRuleModel> firewallRuleModels = new List<FirewallRuleModel>();

            // Each item is one grouped rule row.
            foreach(var item in list)
            {
                FirewallRuleModel firewallRuleModel = new FirewallRuleModel();

                // Indexes 0 to 14 follow the SELECT column order. Each value is unboxed directly,
                // so the enum casts need the driver to box an int, index 2 a bool, and indexes 3,
                // 12 and 13 a string. Otherwise an InvalidCastException reaches the caller's
                // catch. A null column leaves the model's default value.
                if (((object[])item)[0] != null)
                    firewallRuleModel.Action = (FirewallRuleAction)((object[])item)[0];

                if (((object[])item)[1] != null)
                    firewallRuleModel.Direction = (FirewallRuleDirection)((object[])item)[1];

                if (((object[])item)[2] != null)
                    firewallRuleModel.IsEnable = (bool)((object[])item)[2];

                if (((object[])item)[3] != null)
                    firewallRuleModel.Name = (string)((object[])item)[3];

                if (((object[])item)[4] != null)
                    firewallRuleModel.LocalPortType = (FirewallRulePortType)((object[])item)[4];

                if (((object[])item)[5] != null)
                    firewallRuleModel.Profiles = (FirewallRuleProfiles)((object[])item)[5];

                if (((object[])item)[6] != null)
                    firewallRuleModel.Protocol = (FirewallRuleProtocol)((object[])item)[6];

                if (((object[])item)[7] != null)
                    firewallRuleModel.Scope = (FirewallRuleScope)((object[])item)[7];

                // The rows cross join every list of a rule, so items repeat. For example, a rule
                // with local ports 80 and 443 and three remote addresses yields six rows, and
                // LocalPorts then holds 80 three times and 443 three times. Distinct reduces that
                // to 80 and 443. A null column means the rule had no items in that list, because
                // the outer apply gave a null item.
                if (((object[])item)[8] != null)
                {
                    foreach (string value in ((object[])item)[8].ToString().Split(',').Distinct().ToArray())
                    {
                        // Blank items are not added, such as one that comes from an empty string
                        // in the JSON list.
                        if (!string.IsNullOrWhiteSpace(value))
                            firewallRuleModel.LocalAddresses.Add(value);
                    }
                }

                if (((object[])item)[9] != null)
                {
                    // Port items are added as split, without the blank check used for addresses.
                    foreach (string value in ((object[])item)[9].ToString().Split(',').Distinct().ToArray())
                        firewallRuleModel.LocalPorts.Add(value);
                }

                if (((object[])item)[10] != null)
                {
                    // Uses the same blank-item filtering as local addresses.
                    foreach (string value in ((object[])item)[10].ToString().Split(',').Distinct().ToArray())
                    {
                        if (!string.IsNullOrWhiteSpace(value))
                            firewallRuleModel.RemoteAddresses.Add(value);
                    }
                }

                if (((object[])item)[11] != null)
                {
                    // Like local ports, remote ports are added without a blank check.
                    foreach (string value in ((object[])item)[11].ToString().Split(',').Distinct().ToArray())
                        firewallRuleModel.RemotePorts.Add(value);
                }

                if (((object[])item)[12] != null)
                    firewallRuleModel.ClassicApp = (string)((object[])item)[12];

                if (((object[])item)[13] != null)
                    firewallRuleModel.WinStoreApp = (string)((object[])item)[13];

                if (((object[])item)[14] != null)
                    firewallRuleModel.Type = (FirewallRuleType)((object[])item)[14];

                // Models are added in the query's ORDER BY Name order.
                firewallRuleModels.Add(firewallRuleModel);
            }

            return firewallRuleModels;
        }
    }
}
