/*
 * Maps a read-only device list row onto DeviceListViewPoco by handing NHibernate a raw SQL
 * subselect instead of a table. The constructor picks one of two query texts by the configured
 * dialect. It then maps each selected column to a property of the same name, and maps the Group_Id
 * column to an eagerly loaded GroupManual reference. Because the Map calls give no column names,
 * every property relies on the subselect exposing a column with exactly that name, so a property
 * and its SQL alias must change together.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Mapping.Config
{
    /// <summary>
    /// The entity has no Table call, so its rows come only from the subselect, and the mapped
    /// properties reflect whatever columns the query returns.
    /// </summary>
    internal sealed class DeviceListViewMap : ClassMap<DeviceListViewPoco>
    {
        private const string suffixe = "device_list";

        /// <summary>
        /// The suppressions cover a constructor built from one large query string per dialect plus
        /// a long run of property mappings.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity" )]
        [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling" )]
        public DeviceListViewMap()
        {
            // This is an exact string comparison: only this dialect name takes the first query,
            // and any other configured dialect name falls through to the second.
            if ( DaoHelper.NhibernateDialect == "NHibernate.Dialect.MySQL5Dialect" )
            {
                // The inner join drops agents that have no wp_lastpulse row, while inventory,
                // computer, OS and hardware data are optional and come back null when missing. The
                // join to incident rows with Status = 2 adds no selected columns but can repeat an
                // agent row once per matching incident; grouping by every selected column folds
                // those repeats back into one row.
                Subselect( "SELECT wp_agent.Id, wp_agent.AgentIdentifier, wp_agent.WriteFilterState, wp_agent.MachineName, wp_lastpulse.IsOnline, wp_agent.EnrollementState, wp_agent.EnrollementDate, "
                    + "wp_lastpulse.LastPulse, wp_agent.CreateDate, wp_agent.DeviceAgentVersion, wp_agent.IsInPersistance, wp_agent.IsInPersistanceFuture, wp_agent.WriteFilterType, " 
                    + "wp_agent.IsLocalServer, wp_agent.WriteFiltersAvailable, wp_agent.InventoryEnabled, wp_agent.Licence, wp_agent.OperatingSystemType, wp_system_operatingsystem.OsName, " 
                    + "wp_system_operatingsystem.OsAndSp, wp_hardware.Model, wp_agent.IpAddress, wp_agent.MacAddress, wp_agent.NetworkAddress, wp_agent.Removed, wp_agent.Group_Id, " 
                    + "wp_hardware.Manufacturer, wp_system_operatingsystem.BuildNumber, wp_agent.Tag1, wp_agent.Tag2, wp_agent.Tag3, wp_agent.Tag4, wp_agent.Tag5, wp_agent.TagAuto1, wp_agent.TagAuto2, wp_agent.TagAuto3, wp_agent.TagAuto4, wp_agent.TagAuto5 "
                    + ", wp_agent.DhcpScopeEnabled AS Dhcp " 
                    + " FROM wp_agent INNER JOIN wp_lastpulse ON wp_lastpulse.agent_Id = wp_agent.Id " 
                    + " LEFT OUTER JOIN wp_inventory ON wp_inventory.Id = wp_agent.Inventory_Id " 
                    + " LEFT OUTER JOIN wp_computer ON wp_computer.HardwareEntity_id = wp_inventory.Computer_Id " 
                    + " LEFT OUTER JOIN wp_system_operatingsystem ON wp_system_operatingsystem.Id = wp_inventory.OperatingSystem_Id " 
                    + " LEFT OUTER JOIN wp_hardware ON wp_hardware.Id = wp_computer.HardwareEntity_id " 
                    + " LEFT OUTER JOIN (SELECT * From wp_incident_management WHERE Status = 2) wp_incident ON wp_incident.Agent_Id = wp_agent.Id " 
                    + " GROUP BY wp_agent.Id, wp_agent.AgentIdentifier, wp_agent.WriteFilterState, wp_agent.MachineName, wp_lastpulse.IsOnline, wp_agent.EnrollementState, wp_agent.EnrollementDate," 
                    + "wp_lastpulse.LastPulse, wp_agent.CreateDate, wp_agent.DeviceAgentVersion, wp_agent.IsInPersistance, wp_agent.IsInPersistanceFuture, wp_agent.WriteFilterType, "  
                    + " wp_agent.IsLocalServer, wp_agent.WriteFiltersAvailable, wp_agent.InventoryEnabled, wp_agent.Licence, wp_agent.OperatingSystemType, wp_system_operatingsystem.OsName, " 
                    + "wp_system_operatingsystem.OsAndSp, wp_hardware.Model, wp_agent.IpAddress, wp_agent.MacAddress, wp_agent.NetworkAddress, wp_agent.Removed, wp_agent.Group_Id, " 
                    + "wp_hardware.Manufacturer, BuildNumber, wp_agent.Tag1, wp_agent.Tag2, wp_agent.Tag3, wp_agent.Tag4, wp_agent.Tag5, wp_agent.TagAuto1, wp_agent.TagAuto2, " 
                    + "wp_agent.TagAuto3,wp_agent.TagAuto4,wp_agent.TagAuto5,wp_agent.DhcpScopeEnabled" );
            }
            else
            {
                // This is the same query as above, except that IsOnline and IsInPersistance are
                // cast to tinyint and re-aliased to their own names so the mapped properties still
                // find them, while the GROUP BY keeps the uncast columns. Any column added to one
                // branch must also be added to the other, in both the SELECT and GROUP BY lists.
                Subselect( "SELECT wp_agent.Id, wp_agent.AgentIdentifier, wp_agent.WriteFilterState, wp_agent.MachineName, CAST(wp_lastpulse.IsOnline AS tinyint) as IsOnline, wp_agent.EnrollementState, wp_agent.EnrollementDate, "
						+ "wp_lastpulse.LastPulse, wp_agent.CreateDate, wp_agent.DeviceAgentVersion, CAST(wp_agent.IsInPersistance AS tinyint) as IsInPersistance, wp_agent.IsInPersistanceFuture, wp_agent.WriteFilterType, "
						+ "wp_agent.IsLocalServer, wp_agent.WriteFiltersAvailable, wp_agent.InventoryEnabled, wp_agent.Licence, wp_agent.OperatingSystemType, wp_system_operatingsystem.OsName, "
						+ "wp_system_operatingsystem.OsAndSp, wp_hardware.Model, wp_agent.IpAddress, wp_agent.MacAddress, wp_agent.NetworkAddress, wp_agent.Removed, wp_agent.Group_Id, "
						+ "wp_hardware.Manufacturer, wp_system_operatingsystem.BuildNumber, wp_agent.Tag1, wp_agent.Tag2, wp_agent.Tag3, wp_agent.Tag4, wp_agent.Tag5, wp_agent.TagAuto1, wp_agent.TagAuto2,"
						+ "wp_agent.TagAuto3,wp_agent.TagAuto4,wp_agent.TagAuto5, "
						+ " wp_agent.DhcpScopeEnabled AS Dhcp "
						+ " FROM wp_agent INNER JOIN wp_lastpulse ON wp_lastpulse.agent_Id = wp_agent.Id "
						+ " LEFT OUTER JOIN wp_inventory ON wp_inventory.Id = wp_agent.Inventory_Id "
						+ " LEFT OUTER JOIN wp_computer ON wp_computer.HardwareEntity_id = wp_inventory.Computer_Id "
						+ " LEFT OUTER JOIN wp_system_operatingsystem ON wp_system_operatingsystem.Id = wp_inventory.OperatingSystem_Id "
						+ " LEFT OUTER JOIN wp_hardware ON wp_hardware.Id = wp_computer.HardwareEntity_id "
						+ " LEFT OUTER JOIN (SELECT * From wp_incident_management WHERE Status = 2) wp_incident ON wp_incident.Agent_Id = wp_agent.Id "
						+ " GROUP BY wp_agent.Id, wp_agent.AgentIdentifier, wp_agent.WriteFilterState, wp_agent.MachineName, wp_lastpulse.IsOnline, wp_agent.EnrollementState, wp_agent.EnrollementDate,"
						+ "wp_lastpulse.LastPulse, wp_agent.CreateDate, wp_agent.DeviceAgentVersion, wp_agent.IsInPersistance, wp_agent.IsInPersistanceFuture, wp_agent.WriteFilterType, "
						+ " wp_agent.IsLocalServer, wp_agent.WriteFiltersAvailable, wp_agent.InventoryEnabled, wp_agent.Licence, wp_agent.OperatingSystemType, wp_system_operatingsystem.OsName, "
						+ "wp_system_operatingsystem.OsAndSp, wp_hardware.Model, wp_agent.IpAddress, wp_agent.MacAddress, wp_agent.NetworkAddress, wp_agent.Removed, wp_agent.Group_Id, "
						+ "wp_hardware.Manufacturer, BuildNumber, wp_agent.Tag1, wp_agent.Tag2, wp_agent.Tag3, wp_agent.Tag4, wp_agent.Tag5, wp_agent.TagAuto1, wp_agent.TagAuto2, "
						+ "wp_agent.TagAuto3,wp_agent.TagAuto4,wp_agent.TagAuto5,wp_agent.DhcpScopeEnabled" );
            }
            Id( x => x.Id );
            Map( x => x.AgentIdentifier );
            Map( x => x.WriteFilterState );
            Map( x => x.MachineName );
            // IsOnline and IsInPersistance are read from the cast columns in the non-MySQL query
            // and from the raw columns in the MySQL query.
            Map( x => x.IsOnline );
            Map( x => x.EnrollementState );
            Map( x => x.EnrollementDate );
            Map( x => x.LastPulse );
            Map( x => x.CreateDate );
            Map( x => x.DeviceAgentVersion );
            Map( x => x.IsInPersistance );
            Map( x => x.IsInPersistanceFuture );
            Map( x => x.WriteFilterType );
            Map( x => x.IsLocalServer );
            Map( x => x.WriteFiltersAvailable );
            Map( x => x.InventoryEnabled );
            Map( x => x.Licence );
            Map( x => x.OperatingSystemType );
            Map( x => x.OsName );
            Map( x => x.OsAndSp );
            Map( x => x.Model );
            Map( x => x.IpAddress );
            Map( x => x.MacAddress );
            Map( x => x.NetworkAddress );
            Map( x => x.Removed );
            Map( x => x.Manufacturer );
            Map( x => x.Tag1 );
            Map( x => x.Tag2 );
            Map( x => x.Tag3 );
            Map( x => x.Tag4 );
            Map( x => x.Tag5 );
            Map( x => x.TagAuto1 );
            Map( x => x.TagAuto2 );
            Map( x => x.TagAuto3 );
            Map( x => x.TagAuto4 );
            Map( x => x.TagAuto5 );
            // Dhcp has no column of its own; the subselect supplies it by aliasing
            // wp_agent.DhcpScopeEnabled.
            Map( x => x.Dhcp );
            // Group_Id is selected but not mapped as a value; it feeds this many-to-one, and
            // Not.LazyLoad loads the GroupManual together with the row instead of through a proxy.
            References<GroupManual>( x => x.Group ).Column( "Group_Id" ).Not.LazyLoad();
        }
    }
}
