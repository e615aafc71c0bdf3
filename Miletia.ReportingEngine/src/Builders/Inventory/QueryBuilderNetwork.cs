/*
 * Resolves network configuration column names (addresses, DNS servers, gateway, netmask, DHCP and
 * speed) to NHibernate projections on NetworkPoco for report queries. GetProperty switches on the
 * name and calls one private method per column. Each method checks whether the query root T is
 * NetworkPoco: if so, it projects from the inherited rootPoco, otherwise through the alias
 * network. The initialization and join overrides are empty, so no properties are registered and
 * this builder adds no joins.
 */
#region

using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Config;

#endregion

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderNetwork : QueryBuilder<NetworkPoco>
    {
        #region Constructors

        public QueryBuilderNetwork(ISession session)
            : base(session)
        {
        }

        #endregion

        #region Methods

        protected override void InitializeSubBuilders()
        {
        }

        /// <summary>
        /// No entries are added to devicesListProperties, unlike the motherboard builder, which
        /// registers its columns there.
        /// </summary>
        protected override void InitializeProperties()
        {
        }

        /// <summary>
        /// Ten names are recognized, matched exactly and case-sensitively. Anything else, including
        /// null or "ipaddress" in lower case, leaves p null, and null is returned. Example:
        /// GetProperty&lt;NetworkPoco&gt;("Gateway") returns the rootPoco.Gateway projection, while
        /// the same call with another root type returns network.Gateway.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection p = null;
            switch (property)
            {
                case "Dhcp":
                    p = GetDhcpProjection<T>();
                    break;
                case "Dns":
                    p = GetDnsProjection<T>();
                    break;
                case "DnsSecondary":
                    p = GetDnsSecondaryProjection<T>();
                    break;
                case "Gateway":
                    p = GetGatewayProjection<T>();
                    break;
                case "IpAddress":
                    p = GetIpAddressProjection<T>();
                    break;
                case "IpStatus":
                    p = GetIpStatusProjection<T>();
                    break;
                case "MacAddress":
                    p = GetMacAddressProjection<T>();
                    break;
                case "Netmask":
                    p = GetNetmaskProjection<T>();
                    break;
                case "NetworkAddress":
                    p = GetNetworkAddressProjection<T>();
                    break;
                case "Speed":
                    p = GetSpeedProjection<T>();
                    break;
            }
            return p;
        }

        #endregion

        #region Projections

        private IProjection GetDhcpProjection<T>()
        {
            // Null by design: the lambda is parsed, not run, so the variable's name becomes the
            // alias and no null reference occurs. Each projection below relies on the same
            // pattern.
            NetworkPoco network = null;

            // Exact type comparison: only a T equal to NetworkPoco, not a subclass, takes the root
            // branch.
            if (typeof (T) == typeof (NetworkPoco))
                return Projections.Property<T>(x => rootPoco.Dhcp);
            return Projections.Property<T>(x => network.Dhcp);
        }

        private IProjection GetDnsProjection<T>()
        {
            NetworkPoco network = null;

            if (typeof (T) == typeof (NetworkPoco))
                return Projections.Property<T>(x => rootPoco.Dns);
            return Projections.Property<T>(x => network.Dns);
        }

        private IProjection GetDnsSecondaryProjection<T>()
        {
            NetworkPoco network = null;

            if (typeof (T) == typeof (NetworkPoco))
                return Projections.Property<T>(x => rootPoco.DnsSecondary);
            return Projections.Property<T>(x => network.DnsSecondary);
        }

        private IProjection GetGatewayProjection<T>()
        {
            NetworkPoco network = null;

            if (typeof (T) == typeof (NetworkPoco))
                return Projections.Property<T>(x => rootPoco.Gateway);
            return Projections.Property<T>(x => network.Gateway);
        }

        private IProjection GetIpAddressProjection<T>()
        {
            NetworkPoco network = null;

            if (typeof (T) == typeof (NetworkPoco))
                return Projections.Property<T>(x => rootPoco.IpAddress);
            return Projections.Property<T>(x => network.IpAddress);
        }

        private IProjection GetIpStatusProjection<T>()
        {
            NetworkPoco network = null;

            if (typeof (T) == typeof (NetworkPoco))
                return Projections.Property<T>(x => rootPoco.IpStatus);
            return Projections.Property<T>(x => network.IpStatus);
        }

        private IProjection GetMacAddressProjection<T>()
        {
            NetworkPoco network = null;

            if (typeof (T) == typeof (NetworkPoco))
                return Projections.Property<T>(x => rootPoco.MacAddress);
            return Projections.Property<T>(x => network.MacAddress);
        }

        private IProjection GetNetmaskProjection<T>()
        {
            NetworkPoco network = null;

            if (typeof (T) == typeof (NetworkPoco))
                return Projections.Property<T>(x => rootPoco.Netmask);
            return Projections.Property<T>(x => network.Netmask);
        }

        private IProjection GetNetworkAddressProjection<T>()
        {
            NetworkPoco network = null;

            if (typeof (T) == typeof (NetworkPoco))
                return Projections.Property<T>(x => rootPoco.NetworkAddress);
            return Projections.Property<T>(x => network.NetworkAddress);
        }

        /// <summary>
        /// Speed follows the same root-or-alias rule; the projection's value type is whatever Speed
        /// is mapped as, with no conversion here.
        /// </summary>
        private IProjection GetSpeedProjection<T>()
        {
            NetworkPoco network = null;

            if (typeof (T) == typeof (NetworkPoco))
                return Projections.Property<T>(x => rootPoco.Speed);
            return Projections.Property<T>(x => network.Speed);
        }

        #endregion

        /// <summary>
        /// Empty: nothing joins NetworkPoco under the network alias here, so projections from the
        /// alias branch depend on the calling query having that alias.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
