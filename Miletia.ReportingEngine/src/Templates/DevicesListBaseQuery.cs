/*
 * Shared base for the device list templates. The constructor seeds hidden helper properties and a
 * fixed filter: EnrollementState "1" and Licence "0" and Removed false, built as a right-nested
 * And. AddAutomaticallyNeededProperties adds hidden related properties according to the names
 * already in Properties, and RemoveNoMoreNeededProperties drops hidden related properties whose
 * driving column is gone. Both go through AddAutomaticProperty, which never adds a name twice, and
 * RemoveAutomaticProperty, which only removes hidden entries. Subclass constructors run after this
 * one and append their visible columns to the list created here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;

namespace Miletia.ReportingEngine.Templates
{
    [Serializable]
    public abstract class DevicesListBaseQuery : ReportingQuery
    {
        /// <summary>
        /// Properties is created here, so subclasses can call AddRange on it. Filter is also set
        /// here, and subclasses that narrow the result read it back and wrap it as the Left side of
        /// a new And node.
        /// </summary>
        protected DevicesListBaseQuery(string identifier)
            : base(identifier)
        {
            // Common properties for DevicesListQuery and DevicesListCheckInInfoQuery
            // Don't display these properties
            // They will be added automatically when needed with listed hidden proeprties (@see AddAutomaticallyNeededProperties)
            Properties = new List<QueryProperty>
            {
                // Count
                new QueryDistinct("AgentIdentifier") { Hidden = true, IdForCount = true },
                // Join
                new QueryProperty("AgentIdentifier") { Hidden = true },
                new QueryProperty("Groups.CurrentGroup") { Hidden = true },
                // Sorting
                new QueryProperty("OSFamily") { Hidden = true },
                new QueryProperty("OperatingSystemType") { Hidden = true },
                new QueryProperty("DeviceAgentVersion") { Hidden = true }
            };

            // Enrolled and licenced machines only
            Filter = new QueryFilterAnd
            {
                Left = new QueryValueFilter { Property = "EnrollementState", Value = "1", Hidden = true },
                Right = new QueryFilterAnd
                {
                    Left = new QueryValueFilter { Property = "Licence", Value = "0", Hidden = true },
                    Right = new QueryValueFilter { Property = "Removed", Value = false, Hidden = true }
                }
            };
        }

        public override void AddAutomaticallyNeededProperties()
        {
            // This snapshot is taken before anything is added, so only names present at the start
            // drive the switch. For example, if DeviceSecurity.State is listed but MachineName is
            // not, MachineName is added but RebootRequired is not added until a later call sees
            // MachineName.
            List<string> properties = Properties.Select(x => x.Property).ToList();

            // Availability of remote connection software
            AddAutomaticProperty("IsOnline", false);
            // These are added on every call, but only when missing; where a template already lists
            // one visibly, such as IsOnline, the visible entry is kept and no hidden copy is
            // added.
            AddAutomaticProperty("MqttConnected", false);
            AddAutomaticProperty("RemoteDesktopAvailable", false);
            AddAutomaticProperty("SecureShellAvailable", false);
            AddAutomaticProperty("TeamViewerAvailable", false);
            AddAutomaticProperty("ProViewerAvailable", false);
            AddAutomaticProperty("VNCAvailable", false);

            // For export only, not visible in the table
            AddAutomaticProperty("MacAddress", false);
            // The constructor already seeds OSFamily and DeviceAgentVersion, so these two calls
            // add nothing unless those entries were taken out of the list.
            AddAutomaticProperty("OSFamily", false);
            AddAutomaticProperty("DeviceAgentVersion", false);

            foreach (string property in properties)
            {
                // When a name appears more than once, only the first matching entry is looked up
                // and flagged.
                QueryProperty queryProperty = Properties.FirstOrDefault(x => x.Property == property);

                switch (property)
                {
                    // Every security component is added with ExportShow true except WSCService,
                    // which is added with ExportShow false.
                    case "DeviceSecurity.State":
                        // Download security informations from machine.
                        AddAutomaticProperty("MachineName", true);
                        AddAutomaticProperty("DeviceSecurity.Firewall", true);
                        AddAutomaticProperty("DeviceSecurity.Antispyware", true);
                        AddAutomaticProperty("DeviceSecurity.Antivirus", true);
                        AddAutomaticProperty("DeviceSecurity.AutoUpdate", true);
                        AddAutomaticProperty("DeviceSecurity.InternetSettings", true);
                        AddAutomaticProperty("DeviceSecurity.UACControl", true);
                        AddAutomaticProperty("DeviceSecurity.WSCService", false);

                        // Select simple state for export
                        if (queryProperty != null)
                        {
                            // The State column itself is marked ExportHidden; only this case and
                            // the health case set that flag.
                            queryProperty.ExportHidden = true;
                        }
                        break;

                    case "DeviceHealth.State":
                        // Download heath informations from machine.
                        AddAutomaticProperty("MachineName", true);
                        // Each health component is added hidden with ExportShow true.
                        AddAutomaticProperty("DeviceHealth.AvailableFreeSpace", true);
                        AddAutomaticProperty("DeviceHealth.AverageCpuConsumption", true);
                        AddAutomaticProperty("DeviceHealth.AverageRamConsumption", true);
                        AddAutomaticProperty("DeviceHealth.SmartStatus", true);

                        // Select simple state for export
                        if (queryProperty != null)
                        {
                            queryProperty.ExportHidden = true;
                        }
                        break;

                    // Relation between machineName and RebootRequired
                    case "MachineName":
                        // RebootRequired is added with ExportShow false, so it stays out of the
                        // export.
                        AddAutomaticProperty("RebootRequired", false);
                        break;

                    // Relation between LastUpdatesCheckDate and IsCheckingUpdates
                    case "LastUpdatesCheckDate":
                        AddAutomaticProperty("IsCheckingUpdates", false);
                        break;

                    // Relation between LastUpdatesCheckStatus and LastUpdatesCheckError
                    case "LastUpdatesCheckStatus":
                        AddAutomaticProperty("LastUpdatesCheckError", false);
                        break;

                    // Relation between TotalAvailableUpdates and AvailableUpdates
                    case "TotalAvailableUpdates":
                        AddAutomaticProperty("AvailableUpdates", false);
                        break;

                    // Relation between CurrentUser and CurrentUserInfo
                    case "CurrentUser":
                        AddAutomaticProperty("CurrentUserInfo", false);
                        break;
                }
            }
        }

        /// <summary>
        /// Remove no more needed properties regarding the querie's configuration.
        /// </summary>
        public override void RemoveNoMoreNeededProperties()
        {
            // Remove if has no more required property.
            if (Properties.All(x => x.Property != "LastUpdatesCheckDate"))
            {
                // RemoveAutomaticProperty only removes hidden entries, so an IsCheckingUpdates
                // that a user selected as a visible column survives.
                RemoveAutomaticProperty(
                    "IsCheckingUpdates");
            }
            // Remove if has no more required property.
            if (Properties.All(x => x.Property != "LastUpdatesCheckStatus"))
            {
                RemoveAutomaticProperty(
                    "LastUpdatesCheckError");
            }

            // Remove if has no more required property.
            if (Properties.All(x => x.Property != "DeviceSecurity.State"))
            {
                // Only these seven components are removed; MachineName, which the security case
                // also adds, stays in the list.
                string[] deviceSecurityProperties =
                {
                    "DeviceSecurity.Firewall",
                    "DeviceSecurity.Antispyware",
                    "DeviceSecurity.Antivirus",
                    "DeviceSecurity.AutoUpdate",
                    "DeviceSecurity.InternetSettings",
                    "DeviceSecurity.UACControl",
                    "DeviceSecurity.WSCService"
                };

                // Each name in the array is removed on its own, and names that are not present are
                // skipped.
                RemoveAutomaticProperty(deviceSecurityProperties);
            }

            // Remove if has no more required property.
            if (Properties.All(x => x.Property != "DeviceHealth.State"))
            {
                string[] deviceHealthProperties =
                {
                    "DeviceHealth.AvailableFreeSpace",
                    "DeviceHealth.AverageCpuConsumption",
                    "DeviceHealth.AverageRamConsumption",
                    "DeviceHealth.SmartStatus"
                };

                // Mirrors the security branch: MachineName, added with these by the health case,
                // is kept.
                RemoveAutomaticProperty(deviceHealthProperties);
            }

            // Remove if has no more required property.
            if (Properties.All(x => x.Property != "TotalAvailableUpdates" && x.Property != "AvailableUpdates"))
            {
                RemoveAutomaticProperty("AvailableUpdates");
            }

            // Remove if has no more required property.
            if (Properties.All(x => x.Property != "CurrentUser" && x.Property != "CurrentUserInfo"))
            {
                RemoveAutomaticProperty("CurrentUserInfo");
            }
        }

        /// <summary>
        /// Checks by name only, so a later call never adds the same name twice. New entries are
        /// hidden, have NeedJoin true from the QueryProperty constructor, and show in export unless
        /// showInExport is false.
        /// </summary>
        private void AddAutomaticProperty(string property, bool showInExport = true)
        {
            // if the property doesn't exists, add it
            if (!Properties.Exists(x => x.Property == property))
            {
                // Exists matches visible and hidden entries alike and compares the full Property
                // text, so "distinct(AgentIdentifier)" does not count as "AgentIdentifier".
                QueryProperty queryProperty = new QueryProperty(property)
                {
                    Hidden = true,
                    ExportShow = showInExport
                };
                Properties.Add(queryProperty);
            }
        }

        /// <summary>
        /// For each name, removes at most the first hidden match; visible entries with that name
        /// are always kept.
        /// </summary>
        private void RemoveAutomaticProperty(params string[] properties)
        {
            foreach (string propertyName in properties)
            {
                QueryProperty queryProperty = Properties.FirstOrDefault(x => x.Property == propertyName && x.Hidden);
                if (queryProperty != null)
                {
                    Properties.Remove(queryProperty);
                }
            }
        }
    }
}
