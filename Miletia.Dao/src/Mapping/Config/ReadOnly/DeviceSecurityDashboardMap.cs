/*
 * Builds a security dashboard entity over enrolled, fully licensed, non-removed agents. Each
 * security property is a SQL formula that reads the linked wp_device_security row and translates a
 * raw code into SecurityStatus. All seven formulas follow one pattern and differ only in the
 * source column.
 */
namespace Miletia.Dao.Mapping.Config.ReadOnly
{
    using Miletia.Manager.Common.Domain.Config;
    using FluentNHibernate.Mapping;
    using Miletia.Dao.Utils;
    using Miletia.Manager.Common.Domain.Config.ReadOnly;

    internal class DeviceSecurityDashboardMap : AgentEnrolledBaseMap<DeviceSecurityDashboardPoco>
    {
        public DeviceSecurityDashboardMap()
        {
            // This is the same row filter used by the health dashboard and the network view.
            // Changing one of these filters does not change the others.
            this.Where($"Licence = {(int)LicenseType.Full} AND Removed = 0 AND EnrollementState = {(int)EnrollementState.Enrolled}");

            // The code is translated as 0 to Unknown, 1 to Healthy and 2 to NeedsAttention. Any
            // other value, including NULL, goes to NoData, so a raw 5 becomes NoData.
            string antispywaresql = $@"CASE WHEN dh_.Antispyware = 0 THEN {(int)SecurityStatus.Unknown} WHEN dh_.Antispyware = 1 THEN {(int)SecurityStatus.Healthy}  WHEN dh_.Antispyware = 2 THEN {(int)SecurityStatus.NeedsAttention} ELSE {(int)SecurityStatus.NoData} END";
            // The subquery looks up the row whose Id equals this row's DeviceSecurity_Id. The
            // value is computed on read and never written back. A missing security row gives NULL
            // rather than NoData.
            this.Map(t => t.Antispyware).Formula("(SELECT " + antispywaresql + " FROM wp_device_security dh_ WHERE dh_.Id = DeviceSecurity_Id)").AsEnum<SecurityStatus>();

            // This uses the same 0/1/2 translation, applied to the Antivirus column.
            string antivirussql = $@"CASE WHEN dh_.Antivirus = 0 THEN {(int)SecurityStatus.Unknown} WHEN dh_.Antivirus = 1 THEN {(int)SecurityStatus.Healthy}  WHEN dh_.Antivirus = 2 THEN {(int)SecurityStatus.NeedsAttention} ELSE {(int)SecurityStatus.NoData} END";
            this.Map(t => t.Antivirus).Formula("(SELECT " + antivirussql + " FROM wp_device_security dh_ WHERE dh_.Id = DeviceSecurity_Id)").AsEnum<SecurityStatus>();

            // This uses the same translation, applied to AutoUpdate. A raw value of 3 falls to the
            // ELSE branch and gives NoData.
            string autoupdatesql = $@"CASE WHEN dh_.AutoUpdate = 0 THEN {(int)SecurityStatus.Unknown} WHEN dh_.AutoUpdate = 1 THEN {(int)SecurityStatus.Healthy}  WHEN dh_.AutoUpdate = 2 THEN {(int)SecurityStatus.NeedsAttention} ELSE {(int)SecurityStatus.NoData} END";
            this.Map(t => t.AutoUpdate).Formula("(SELECT " + autoupdatesql + " FROM wp_device_security dh_ WHERE dh_.Id = DeviceSecurity_Id)").AsEnum<SecurityStatus>();

            // This uses the same translation, applied to Firewall.
            string firewallsql = $@"CASE WHEN dh_.Firewall = 0 THEN {(int)SecurityStatus.Unknown} WHEN dh_.Firewall = 1 THEN {(int)SecurityStatus.Healthy}  WHEN dh_.Firewall = 2 THEN {(int)SecurityStatus.NeedsAttention} ELSE {(int)SecurityStatus.NoData} END";
            this.Map(t => t.Firewall).Formula("(SELECT " + firewallsql + " FROM wp_device_security dh_ WHERE dh_.Id = DeviceSecurity_Id)").AsEnum<SecurityStatus>();

            // This uses the same translation, applied to InternetSettings.
            string internetsettingssql = $@"CASE WHEN dh_.InternetSettings = 0 THEN {(int)SecurityStatus.Unknown} WHEN dh_.InternetSettings = 1 THEN {(int)SecurityStatus.Healthy}  WHEN dh_.InternetSettings = 2 THEN {(int)SecurityStatus.NeedsAttention} ELSE {(int)SecurityStatus.NoData} END";
            this.Map(t => t.InternetSettings).Formula("(SELECT " + internetsettingssql + " FROM wp_device_security dh_ WHERE dh_.Id = DeviceSecurity_Id)").AsEnum<SecurityStatus>();

            // This uses the same translation, applied to UACControl.
            string uaccontrolsql = $@"CASE WHEN dh_.UACControl = 0 THEN {(int)SecurityStatus.Unknown} WHEN dh_.UACControl = 1 THEN {(int)SecurityStatus.Healthy}  WHEN dh_.UACControl = 2 THEN {(int)SecurityStatus.NeedsAttention} ELSE {(int)SecurityStatus.NoData} END";
            this.Map(t => t.UACControl).Formula("(SELECT " + uaccontrolsql + " FROM wp_device_security dh_ WHERE dh_.Id = DeviceSecurity_Id)").AsEnum<SecurityStatus>();

            // This uses the same translation, applied to WSCService.
            string wscservicesql = $@"CASE WHEN dh_.WSCService = 0 THEN {(int)SecurityStatus.Unknown} WHEN dh_.WSCService = 1 THEN {(int)SecurityStatus.Healthy}  WHEN dh_.WSCService = 2 THEN {(int)SecurityStatus.NeedsAttention} ELSE {(int)SecurityStatus.NoData} END";
            // Every formula reuses the alias dh_ inside its own subquery, so the aliases do not
            // clash across properties.
            this.Map(t => t.WSCService).Formula("(SELECT " + wscservicesql + " FROM wp_device_security dh_ WHERE dh_.Id = DeviceSecurity_Id)").AsEnum<SecurityStatus>();
        }
    }
}
