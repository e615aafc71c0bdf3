/*
 * Maps monitor column names to NHibernate projections for report queries built over
 * DeviceMonitorPoco. GetProperty is the single entry point: it switches on the requested name and
 * hands off to one private Get…Projection method per column. Each of those methods checks the
 * query's root type T. When T is DeviceMonitorPoco, the projection reads the column from the
 * inherited rootPoco; for any other T, it reads it through the alias monitor. The initialization
 * and join overrides are empty, so this builder registers no properties or sub-builders and adds
 * no joins of its own.
 */
#region

using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory.Device;

#endregion

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderMonitor : QueryBuilder<DeviceMonitorPoco>
    {
        #region Constructors

        /// <summary>
        /// Only forwards the session to the base builder; no state of its own is set up here.
        /// </summary>
        public QueryBuilderMonitor(ISession session)
            : base(session)
        {
        }

        #endregion

        #region Methods

        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
        }

        /// <summary>
        /// Name matching is an exact, case-sensitive string switch. A name that is not listed, or
        /// null, falls through and the method returns null, which callers must handle. Example:
        /// GetProperty&lt;DeviceMonitorPoco&gt;("Serial") reaches GetSerialProjection and yields
        /// the rootPoco.Serial projection.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection p = null;
            switch (property)
            {
                case "BuildDate":
                    p = GetBuildDateProjection<T>();
                    break;
                case "Caption":
                    p = GetCaptionProjection<T>();
                    break;
                case "Description":
                    p = GetDescriptionProjection<T>();
                    break;
                case "Libelle":
                    p = GetLibelleProjection<T>();
                    break;
                case "Manufacturer":
                    p = GetManufacturerProjection<T>();
                    break;
                case "Model":
                    p = GetModelProjection<T>();
                    break;
                case "MonitorType":
                    p = GetMonitorTypeProjection<T>();
                    break;
                case "Serial":
                    p = GetSerialProjection<T>();
                    break;
            }
            return p;
        }

        #endregion

        #region Projections

        private IProjection GetBuildDateProjection<T>()
        {
            // Null on purpose: NHibernate reads the lambda as an expression tree and never
            // dereferences the variable, using its name, monitor, as the alias. The same holds in
            // each projection below.
            DeviceMonitorPoco monitor = null;

            // Because this compares exact types, a subtype of DeviceMonitorPoco passed as T takes
            // the alias branch, not the root branch.
            if (typeof (T) == typeof (DeviceMonitorPoco))
                return Projections.Property<T>(x => rootPoco.BuildDate);
            return Projections.Property<T>(x => monitor.BuildDate);
        }

        private IProjection GetCaptionProjection<T>()
        {
            DeviceMonitorPoco monitor = null;

            if (typeof (T) == typeof (DeviceMonitorPoco))
                return Projections.Property<T>(x => rootPoco.Caption);
            return Projections.Property<T>(x => monitor.Caption);
        }

        private IProjection GetDescriptionProjection<T>()
        {
            DeviceMonitorPoco monitor = null;

            if (typeof (T) == typeof (DeviceMonitorPoco))
                return Projections.Property<T>(x => rootPoco.Description);
            return Projections.Property<T>(x => monitor.Description);
        }

        private IProjection GetLibelleProjection<T>()
        {
            DeviceMonitorPoco monitor = null;

            if (typeof (T) == typeof (DeviceMonitorPoco))
                return Projections.Property<T>(x => rootPoco.Libelle);
            return Projections.Property<T>(x => monitor.Libelle);
        }

        private IProjection GetManufacturerProjection<T>()
        {
            DeviceMonitorPoco monitor = null;

            if (typeof (T) == typeof (DeviceMonitorPoco))
                return Projections.Property<T>(x => rootPoco.Manufacturer);
            return Projections.Property<T>(x => monitor.Manufacturer);
        }

        private IProjection GetModelProjection<T>()
        {
            DeviceMonitorPoco monitor = null;

            if (typeof (T) == typeof (DeviceMonitorPoco))
                return Projections.Property<T>(x => rootPoco.Model);
            return Projections.Property<T>(x => monitor.Model);
        }

        private IProjection GetMonitorTypeProjection<T>()
        {
            DeviceMonitorPoco monitor = null;

            if (typeof (T) == typeof (DeviceMonitorPoco))
                return Projections.Property<T>(x => rootPoco.MonitorType);
            return Projections.Property<T>(x => monitor.MonitorType);
        }

        private IProjection GetSerialProjection<T>()
        {
            DeviceMonitorPoco monitor = null;

            if (typeof (T) == typeof (DeviceMonitorPoco))
                return Projections.Property<T>(x => rootPoco.Serial);
            return Projections.Property<T>(x => monitor.Serial);
        }

        #endregion

        /// <summary>
        /// Does nothing with the query, so the monitor alias used by the projections must already
        /// be joined by whoever builds it.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
