/*
 * Describes SecurityProtocolType values and builds, once per process, the list of protocols this
 * code reports as supported. The list holds every member of the enum, plus TLS 1.3 and
 * SystemDefault when the enum lacks them. The descriptions of the listed protocols come from
 * GetDescription and are logged when the list is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Miletia.Common.Logging;

namespace Miletia.Common.Utils
{
    public static class SecurityProtocolsExtensions
    {
        private const int SystemDefaultValue = 0;
        private const int Tls13Value = 0x3000;

        public static SecurityProtocolType SystemDefault { get { return SecurityProtocolType.SystemDefault; } }
        /// <summary>
        /// Casting the raw value lets callers refer to TLS 1.3 even where the enum declares no
        /// member for it.
        /// </summary>
        public static SecurityProtocolType Tls13 { get { return (SecurityProtocolType)Tls13Value; } }

        private static bool IsSupported(this SecurityProtocolType protocol)
        {
            return System.Enum.IsDefined(typeof(SecurityProtocolType), protocol);
        }

        /// <summary>
        /// Only exact matches get a name, so a combination of flags such as Tls12 | Tls11 falls to
        /// "Unknown Protocol".
        /// </summary>
        public static string GetDescription(this SecurityProtocolType protocol)
        {
            switch (protocol)
            {
                case SecurityProtocolType.SystemDefault:
                    return "System Default";
                case SecurityProtocolType.Ssl3:
                    return "SSL 3.0 (Deprecated)";
                case SecurityProtocolType.Tls:
                    return "TLS 1.0";
                case SecurityProtocolType.Tls11:
                    return "TLS 1.1";
                case SecurityProtocolType.Tls12:
                    return "TLS 1.2";
                case (SecurityProtocolType)Tls13Value:
                    return "TLS 1.3";
                default:
                    return "Unknown Protocol";
            }
        }

        /// <summary>
        /// This must stay declared above SupportedProtocols. Static initializers run in text order,
        /// so reading Value there builds and logs the list during type initialization.
        /// </summary>
        private static readonly Lazy<IEnumerable<SecurityProtocolType>> _lazy = new Lazy<IEnumerable<SecurityProtocolType>>(() =>
        {
            var protocols = System.Enum.GetValues(typeof(SecurityProtocolType))
                .Cast<SecurityProtocolType>()
                .Where(protocol => IsSupported(protocol))
                .ToList();

            // Each value is appended only when absent, so it appears once. On an enum that already
            // declares both, the list is just its defined values.
            if (!protocols.Contains(Tls13))
            {
                protocols.Add(Tls13);
            }

            if (!protocols.Contains(SystemDefault))
            {
                protocols.Add(SystemDefault);
            }

            var descriptions = string.Join(", ", protocols.Select(x => x.GetDescription()));
            Logger.GetLogger(typeof(SecurityProtocolsExtensions)).Info($"Supported security protocols: {descriptions}");
            return protocols;
        });

        /// <summary>
        /// Gets the list of supported SecurityProtocolType values.
        /// </summary>
        public static readonly IEnumerable<SecurityProtocolType> SupportedProtocols = _lazy.Value;
    }
}
