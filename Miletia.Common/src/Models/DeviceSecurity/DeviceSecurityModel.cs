/*
 * Carries a device's security-provider state as one serializable model. Seven providers (Firewall,
 * AutoUpdate, Antivirus, Antispyware, InternetSettings, UACControl and WSCService) each hold a
 * WSC_SECURITY_PROVIDER_HEALTH value, next to the message number, parameters and text that every
 * model in these files carries. The extension method below turns one such value into a short
 * label, so callers convert each property separately.
 */
using System;

namespace Miletia.Common.Models.DeviceSecurity
{
    [Serializable]
    public class DeviceSecurityModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public WSC_SECURITY_PROVIDER_HEALTH Firewall { get; set; }
        public WSC_SECURITY_PROVIDER_HEALTH AutoUpdate { get; set; }
        public WSC_SECURITY_PROVIDER_HEALTH Antivirus { get; set; }
        public WSC_SECURITY_PROVIDER_HEALTH Antispyware { get; set; }
        /// <summary>
        /// Internet security settings
        /// </summary>
        public WSC_SECURITY_PROVIDER_HEALTH InternetSettings { get; set; }
        /// <summary>
        /// User Account Control
        /// </summary>
        public WSC_SECURITY_PROVIDER_HEALTH UACControl { get; set; }
        public WSC_SECURITY_PROVIDER_HEALTH WSCService { get; set; }
    }

    public static class WscSecurityProviderHealthExtensions
    {
        /// <summary>
        /// GOOD maps to "Enabled" and POOR to "Disabled", while NOTMONITORED and SNOOZE keep their
        /// own words. For example, Antivirus.ToApiString() gives "Disabled" when that provider
        /// reports POOR.
        /// </summary>
        public static string ToApiString(this WSC_SECURITY_PROVIDER_HEALTH health)
        {
            switch (health)
            {
                case WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD:
                    return "Enabled";
                case WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED:
                    return "NotMonitored";
                case WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR:
                    return "Disabled";
                case WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_SNOOZE:
                    return "Snooze";
                // The default label is stacked on the UNKNOWN case, so UNKNOWN and any value
                // without its own case, such as an out-of-range integer cast to the enum, both
                // yield "Unknown".
                default:
                case WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_UNKNOWN:
                    return "Unknown";
            }
        }
    }
}
