/*
 * Builds NHibernate projections and list-property entries for six OperatingSystemPoco properties:
 * Architecture, BuildNumber, OsAndSp, OsName, ProductId and FeatureUpdateVersion.
 * InitializeProperties records each one in the inherited devicesListProperties, keyed by a member
 * expression on rootPoco. Architecture is registered as OsArchitecture and the other five as
 * string. GetProperty<T> maps a property name to one helper per property. Each helper projects off
 * rootPoco when T is OperatingSystemPoco, and through an alias named operatingSystem for any other
 * T. No sub-builders or joins are set up, so the operatingSystem alias is not created by this
 * class.
 */
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderOperatingSystem : QueryBuilder<Manager.Common.Domain.Inventory.System.OperatingSystemPoco>
    {
        public QueryBuilderOperatingSystem(ISession session) : base(session) { }

        protected override void InitializeSubBuilders() { }

        protected override void InitializeProperties()
        {
            // Architecture is the one entry whose declared type is OsArchitecture rather than
            // string. Consumers reading the Property type see that difference.
            devicesListProperties.Add(() => rootPoco.Architecture, new Property(typeof(OsArchitecture), true, "QueryOperatingSystem_Architecture"));
            devicesListProperties.Add(() => rootPoco.BuildNumber, new Property(typeof(string), true, "QueryOperatingSystem_BuildNumber"));
            devicesListProperties.Add(() => rootPoco.OsAndSp, new Property(typeof(string), true, "QueryOperatingSystem_OsAndSp"));
            devicesListProperties.Add(() => rootPoco.OsName, new Property(typeof(string), true, "QueryOperatingSystem_OsName"));
            devicesListProperties.Add(() => rootPoco.ProductId, new Property(typeof(string), true, "QueryOperatingSystem_ProductId"));
            devicesListProperties.Add(() => rootPoco.FeatureUpdateVersion, new Property(typeof(string), true, "QueryOperatingSystem_FeatureUpdateVersion"));
        }

        /// <summary>
        /// Case order differs from the registration order but has no effect, since each name
        /// matches exactly one case. Trace: GetProperty&lt;OperatingSystemPoco&gt;("OsName") calls
        /// GetOsNameProjection and yields rootPoco.OsName. With another T, it yields
        /// operatingSystem.OsName. An unlisted name such as "Locale" returns null.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection result = null;

            switch (property)
            {
                case nameof(OperatingSystemPoco.BuildNumber):
                    result = GetBuildNumberProjection<T>();
                    break;

                case nameof(OperatingSystemPoco.OsAndSp):
                    result = GetOsAndSpProjection<T>();
                    break;

                case nameof(OperatingSystemPoco.OsName):
                    result = GetOsNameProjection<T>();
                    break;

                case nameof(OperatingSystemPoco.ProductId):
                    result = GetProductIdProjection<T>();
                    break;

                case nameof(OperatingSystemPoco.FeatureUpdateVersion):
                    result = GetFeatureUpdateVersionProjection<T>();
                    break;

                case nameof(OperatingSystemPoco.Architecture):
                    result = GetArchitectureProjection<T>();
                    break;
            }

            return result;
        }

        /// <summary>
        /// The operatingSystem local is never assigned. QueryOver uses only its variable name as
        /// the alias in the path operatingSystem.FeatureUpdateVersion, and only when T is not
        /// OperatingSystemPoco.
        /// </summary>
        private IProjection GetFeatureUpdateVersionProjection<T>()
        {
            OperatingSystemPoco operatingSystem = null;
            if (typeof(T) == typeof(OperatingSystemPoco))
                return Projections.Property<T>(x => rootPoco.FeatureUpdateVersion);

            return Projections.Property<T>(x => operatingSystem.FeatureUpdateVersion);
        }

        /// <summary>
        /// Same root-or-alias choice, for Architecture. The projected value keeps the
        /// OsArchitecture type registered for it.
        /// </summary>
        private IProjection GetArchitectureProjection<T>()
        {
            OperatingSystemPoco operatingSystem = null;
            if (typeof(T) == typeof(OperatingSystemPoco))
                return Projections.Property<T>(x => rootPoco.Architecture);

            return Projections.Property<T>(x => operatingSystem.Architecture);
        }

        /// <summary>
        /// Each remaining helper repeats this pattern for its own property: BuildNumber, OsAndSp,
        /// OsName and ProductId.
        /// </summary>
        private IProjection GetBuildNumberProjection<T>()
        {
            OperatingSystemPoco operatingSystem = null;
            if (typeof(T) == typeof(OperatingSystemPoco))
                return Projections.Property<T>(x => rootPoco.BuildNumber);

            return Projections.Property<T>(x => operatingSystem.BuildNumber);
        }

        private IProjection GetOsAndSpProjection<T>()
        {
            OperatingSystemPoco operatingSystem = null;
            if (typeof(T) == typeof(OperatingSystemPoco))
                return Projections.Property<T>(x => rootPoco.OsAndSp);

            return Projections.Property<T>(x => operatingSystem.OsAndSp);
        }

        private IProjection GetOsNameProjection<T>()
        {
            OperatingSystemPoco operatingSystem = null;
            if (typeof(T) == typeof(OperatingSystemPoco))
                return Projections.Property<T>(x => rootPoco.OsName);

            return Projections.Property<T>(x => operatingSystem.OsName);
        }

        private IProjection GetProductIdProjection<T>()
        {
            OperatingSystemPoco operatingSystem = null;
            if (typeof(T) == typeof(OperatingSystemPoco))
                return Projections.Property<T>(x => rootPoco.ProductId);

            return Projections.Property<T>(x => operatingSystem.ProductId);
        }

        /// <summary>
        /// Does nothing, so no join for the operatingSystem alias is added here.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin) { }
    }
}
