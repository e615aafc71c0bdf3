using System;
using System.Linq;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Platforms an adapter runs on, and the lowest OS version it needs. An adapter without this
    /// attribute runs everywhere.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class CompatiblePlatforms : Attribute
    {
        public CompatiblePlatforms(params PlatformID[] platforms)
            : this(platforms, null)
        {
        }

        public CompatiblePlatforms(PlatformID[] platforms, string minimumVersion)
        {
            this.Platforms = platforms ?? new PlatformID[0];
            this.MinimumVersion = string.IsNullOrEmpty(minimumVersion) ? new Version(0, 0) : new Version(minimumVersion);
        }

        public PlatformID[] Platforms { get; }

        public Version MinimumVersion { get; }

        /// <summary>
        /// True when the running OS is one of the platforms, at the minimum version or above.
        /// </summary>
        public static bool AdapterIsAvailable(Type adapterType)
        {
            var attribute = GetAttribute(adapterType);
            return attribute == null
                || (attribute.Platforms.Contains(Environment.OSVersion.Platform) && Environment.OSVersion.Version >= attribute.MinimumVersion);
        }

        /// <summary>
        /// Of two adapters sharing a Guid, the available one needing the higher OS version; the
        /// first when they are equal.
        /// </summary>
        public static Type GetMostAppropriateAdapter(Type first, Type second)
        {
            if (!AdapterIsAvailable(second))
            {
                return first;
            }
            if (!AdapterIsAvailable(first))
            {
                return second;
            }
            return GetMinimumVersion(second) > GetMinimumVersion(first) ? second : first;
        }

        private static CompatiblePlatforms GetAttribute(Type type)
        {
            return (CompatiblePlatforms)GetCustomAttribute(type, typeof(CompatiblePlatforms), true);
        }

        private static Version GetMinimumVersion(Type type)
        {
            return GetAttribute(type)?.MinimumVersion ?? new Version(0, 0);
        }
    }
}
