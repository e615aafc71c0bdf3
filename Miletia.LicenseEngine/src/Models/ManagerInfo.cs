/*
 * Snapshot of a manager's identity and state: identifier, adapter addresses, version, public key,
 * licenses, plugins, agent counts and host details. The nested LicenseInfo is a per-record report
 * row built by LicenseEngine.ExtractLicensesInfo, separate from the decoded Models.LicenseInfo
 * terms.
 */
#region

using System;
using System.Security.Cryptography;

#endregion

namespace Miletia.LicenseEngine.Models
{
    [Serializable]
    public class ManagerInfo
    {
        public Guid ManagerIdentifier { get; set; }
        public MacAddressInfo[] MacAddresses { get; set; }
        public Version Version { get; set; }
        public RSAParameters PublicKey { get; set; }
        /// <summary>
        /// Inside ManagerInfo the name LicenseInfo resolves to the nested class, so this array
        /// holds report rows, not decoded license terms.
        /// </summary>
        public LicenseInfo[] Licenses { get; set; }
        public PluginInfo[] Plugins { get; set; }
        public int EnrolledAgents { get; set; }
        public int AgentsWaitingEnrollment { get; set; }
        public DateTime ReportDate { get; set; }
        public string MqttAccount { get; set; }
        public string DnsName { get; set; }
        public bool IsSaasServer { get; set; }

        [Serializable]
        public class LicenseInfo
        {
            public string LicenseKey { get; set; }

            public string LicenseName { get; set; }

            public DateTime CreateDate { get; set; }

            /// <summary>
            /// Nullable because ExtractLicensesInfo leaves it null for hashed records when no
            /// current license could be read; legacy rows get DateTime.MaxValue.
            /// </summary>
            public DateTime? ExpirationDate { get; set; }

            public int SeatsQuantity { get; set; }

            public RegistrationLevel RegistrationLevel { get; set; }

            /// <summary>
            /// True for at most one row, the hashed record whose key matches the file on disk.
            /// </summary>
            public bool CurrentlyApplied { get; set; }

            public LicenseInfo()
            {
            }
        }

        [Serializable]
        public class PluginInfo
        {
            public virtual string PluginName { get; set; }
            public virtual Guid PluginIdentifier { get; set; }
            public virtual bool Enabled { get; set; }
            public virtual string Version { get; set; }
            public virtual string Description { get; set; }
            public virtual string Publisher { get; set; }
            public virtual bool Installed { get; set; }
            public virtual string Copyright { get; set; }
            public virtual string Title { get; set; }
        }
    }
}
