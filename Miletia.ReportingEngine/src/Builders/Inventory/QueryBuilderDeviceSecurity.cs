/*
 * Maps report property names onto NHibernate projections over a single device security record.
 * GetProperty sends each of seven setting names to its own getter, which returns that column
 * either from the root alias or from a separate alias, and answers "State" with an empty-string
 * constant. InitializeProperties registers the list entries, keyed by expressions on rootPoco:
 * State is visible but not filterable, and every security setting is hidden. Join and sub-builder
 * hooks do nothing, so every projection comes from the one entity or from an alias set up
 * elsewhere.
 */
namespace Miletia.ReportingEngine.Builders.Inventory
{
    using NHibernate;
    using NHibernate.Criterion;
    using Property = Miletia.ReportingEngine.Builders.Property;
    using Miletia.Manager.Common.Domain.Inventory.System;

    /// <summary>
    /// Query builder for device security settings rooted at DeviceSecurityPoco; no joins or
    /// sub-builders are used.
    /// </summary>
    public class QueryBuilderDeviceSecurity : QueryBuilder<DeviceSecurityPoco>
    {
        /// <summary>
        /// Like the other inventory builders here, it passes no parent alias and zero to the base
        /// constructor.
        /// </summary>
        public QueryBuilderDeviceSecurity(ISession session) : base(session, null, 0) { }

        /// <summary>
        /// Unknown property names return null.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection propertyProjection = null;

            // The match is an exact, case-sensitive string comparison, so "firewall" or
            // "UacControl" falls through and yields null.
            switch (property)
            {
                case "Firewall":
                    propertyProjection = GetFirewallProjection<T>();
                    break;
                case "Antispyware":
                    propertyProjection = GetAntispywareProjection<T>();
                    break;
                case "Antivirus":
                    propertyProjection = GetAntivirusProjection<T>();
                    break;
                case "AutoUpdate":
                    propertyProjection = GetAutoUpdateProjection<T>();
                    break;
                case "InternetSettings":
                    propertyProjection = GetInternetSettingsProjection<T>();
                    break;
                // The case label, the getter and the registered rootPoco member all spell
                // UACControl the same way; renaming one without the others leaves a name that no
                // longer projects.
                case "UACControl":
                    propertyProjection = GetUACControlProjection<T>();
                    break;
                case "WSCService":
                    propertyProjection = GetWSCServiceProjection<T>();
                    break;
                case "State":
                    // State has no column; an empty constant stands in so it can appear as a list
                    // column.
                    propertyProjection = Projections.Constant(string.Empty);
                    break;
            }

            return propertyProjection;
        }

        #region GetProperties

        /// <summary>
        /// Each getter uses the root alias when T is DeviceSecurityPoco and a separate alias
        /// otherwise.
        /// </summary>
        private IProjection GetFirewallProjection<T>()
        {
            // The local stays null and is never dereferenced; QueryOver reads only the expression,
            // so the variable name DeviceSecurity becomes the alias in the property path
            // DeviceSecurity.Firewall. Renaming the local changes the SQL alias, which must match
            // the alias of the query it is used in. The same holds for every getter below.
            DeviceSecurityPoco DeviceSecurity = null;

            if (typeof(T) == typeof(DeviceSecurityPoco))
            {
                return Projections.Property<T>(x => rootPoco.Firewall);
            }

            return Projections.Property<T>(x => DeviceSecurity.Firewall);
        }

        private IProjection GetAntispywareProjection<T>()
        {
            DeviceSecurityPoco DeviceSecurity = null;

            if (typeof(T) == typeof(DeviceSecurityPoco))
            {
                return Projections.Property<T>(x => rootPoco.Antispyware);
            }

            return Projections.Property<T>(x => DeviceSecurity.Antispyware);
        }

        private IProjection GetAntivirusProjection<T>()
        {
            DeviceSecurityPoco DeviceSecurity = null;

            if (typeof(T) == typeof(DeviceSecurityPoco))
            {
                return Projections.Property<T>(x => rootPoco.Antivirus);
            }

            return Projections.Property<T>(x => DeviceSecurity.Antivirus);
        }

        private IProjection GetAutoUpdateProjection<T>()
        {
            DeviceSecurityPoco DeviceSecurity = null;

            if (typeof(T) == typeof(DeviceSecurityPoco))
            {
                return Projections.Property<T>(x => rootPoco.AutoUpdate);
            }

            return Projections.Property<T>(x => DeviceSecurity.AutoUpdate);
        }

        private IProjection GetInternetSettingsProjection<T>()
        {
            DeviceSecurityPoco DeviceSecurity = null;

            if (typeof(T) == typeof(DeviceSecurityPoco))
            {
                return Projections.Property<T>(x => rootPoco.InternetSettings);
            }

            return Projections.Property<T>(x => DeviceSecurity.InternetSettings);
        }

        private IProjection GetUACControlProjection<T>()
        {
            DeviceSecurityPoco DeviceSecurity = null;

            if (typeof(T) == typeof(DeviceSecurityPoco))
            {
                return Projections.Property<T>(x => rootPoco.UACControl);
            }

            return Projections.Property<T>(x => DeviceSecurity.UACControl);
        }

        private IProjection GetWSCServiceProjection<T>()
        {
            DeviceSecurityPoco DeviceSecurity = null;

            if (typeof(T) == typeof(DeviceSecurityPoco))
            {
                return Projections.Property<T>(x => rootPoco.WSCService);
            }

            return Projections.Property<T>(x => DeviceSecurity.WSCService);
        }

        #endregion

        /// <summary>
        /// Because nothing is joined here, the non-root branch of each getter resolves only in a
        /// query that already has an alias named DeviceSecurity.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin) { }

        protected override void InitializeSubBuilders() { }

        /// <summary>
        /// Each key is an expression on rootPoco, so the registered name comes from the member
        /// path, such as Antivirus, rather than from a literal string as in the application
        /// builder.
        /// </summary>
        protected override void InitializeProperties()
        {
            // State appears in the device list but is excluded from list filtering because it
            // projects only a constant.
            devicesListProperties.Add(() => rootPoco.State, new Property(null, true, "QueryDeviceSecurity_State") { DevicesListFilter = false });
            // The individual security settings below are registered as hidden properties.
            devicesListProperties.Add(() => rootPoco.Antispyware, new Property(typeof(DeviceSecurityPoco), true, "QueryDeviceSecurity_Antispyware") { Hidden = true });
            // The six hidden settings all pass the entity type DeviceSecurityPoco as their
            // Property type instead of a value type such as int or string.
            devicesListProperties.Add(() => rootPoco.Antivirus, new Property(typeof(DeviceSecurityPoco), true, "QueryDeviceSecurity_Antivirus") { Hidden = true });
            devicesListProperties.Add(() => rootPoco.AutoUpdate, new Property(typeof(DeviceSecurityPoco), true, "QueryDeviceSecurity_AutoUpdate") { Hidden = true });
            devicesListProperties.Add(() => rootPoco.Firewall, new Property(typeof(DeviceSecurityPoco), true, "QueryDeviceSecurity_Firewall") { Hidden = true });
            devicesListProperties.Add(() => rootPoco.InternetSettings, new Property(typeof(DeviceSecurityPoco), true, "QueryDeviceSecurity_InternetSettings") { Hidden = true });
            devicesListProperties.Add(() => rootPoco.UACControl, new Property(typeof(DeviceSecurityPoco), true, "QueryDeviceSecurity_UACControl") { Hidden = true });
            // Unlike the other settings, WSCService is registered with no type and the second flag
            // set to false.
            devicesListProperties.Add(() => rootPoco.WSCService, new Property(null, false, "QueryDeviceSecurity_WSCService") { Hidden = true  });
        }
    }
}
