/*
 * Maps device health report names to NHibernate projections over health columns: free space,
 * average CPU and RAM consumption, and SMART status. GetProperty dispatches on the name. It reads
 * each column from rootPoco when the query root is the health type and from an alias otherwise.
 * InitializeProperties registers the names offered for the devices list, and no joins or
 * sub-builders are added.
 */
namespace Miletia.ReportingEngine.Builders.Inventory
{
    using NHibernate;
    using NHibernate.Criterion;
    using Property = Miletia.ReportingEngine.Builders.Property;
    using Miletia.Manager.Common.Domain.Inventory.System;

    public class QueryBuilderDeviceHealth : QueryBuilder<DeviceHealthPoco>
    {
        public QueryBuilderDeviceHealth(ISession session) : base(session, null, 0) { }

        protected override IProjection GetProperty<T>(string property)
        {
            IProjection propertyProjection = null;

            // Unknown names yield null; State has no column here and projects an empty string
            // constant.
            switch (property)
            {
                case "AvailableFreeSpace":
                    propertyProjection = GetFreeSpaceProjection<T>();
                    break;
                case "AverageCpuConsumption":
                    propertyProjection = GetCpuConsumptionProjection<T>();
                    break;
                case "AverageRamConsumption":
                    propertyProjection = GetRamConsumptionProjection<T>();
                    break;
                case "SmartStatus":
                    propertyProjection = GetSmartStatusProjection<T>();
                    break;
                case "State":
                    propertyProjection = Projections.Constant(string.Empty);
                    break;
            }

            return propertyProjection;
        }

        #region GetProperties

        /// <summary>
        /// Each getter below uses rootPoco when T is the health type and the DeviceHealth alias
        /// otherwise; the alias's null local is only read as an expression.
        /// </summary>
        private IProjection GetFreeSpaceProjection<T>()
        {
            DeviceHealthPoco DeviceHealth = null;

            if (typeof(T) == typeof(DeviceHealthPoco))
            {
                return Projections.Property<T>(x => rootPoco.AvailableFreeSpace);
            }

            return Projections.Property<T>(x => DeviceHealth.AvailableFreeSpace);
        }

        private IProjection GetCpuConsumptionProjection<T>()
        {
            DeviceHealthPoco DeviceHealth = null;

            if (typeof(T) == typeof(DeviceHealthPoco))
            {
                return Projections.Property<T>(x => rootPoco.AverageCpuConsumption);
            }

            return Projections.Property<T>(x => DeviceHealth.AverageCpuConsumption);
        }

        private IProjection GetRamConsumptionProjection<T>()
        {
            DeviceHealthPoco DeviceHealth = null;

            if (typeof(T) == typeof(DeviceHealthPoco))
            {
                return Projections.Property<T>(x => rootPoco.AverageRamConsumption);
            }

            return Projections.Property<T>(x => DeviceHealth.AverageRamConsumption);
        }

        private IProjection GetSmartStatusProjection<T>()
        {
            DeviceHealthPoco DeviceHealth = null;

            if (typeof(T) == typeof(DeviceHealthPoco))
            {
                return Projections.Property<T>(x => rootPoco.SmartStatus);
            }

            return Projections.Property<T>(x => DeviceHealth.SmartStatus);
        }

        #endregion

        /// <summary>
        /// No joins are added for any alias.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin) { }

        protected override void InitializeSubBuilders() { }

        /// <summary>
        /// Only CPU, RAM and State are registered here, keyed by property expressions. Free space
        /// and SMART status are served by GetProperty but have no entries.
        /// </summary>
        protected override void InitializeProperties()
        {
            devicesListProperties.Add(() => rootPoco.AverageCpuConsumption, new Property(typeof(int), true, "QueryProcessors_Consumption"));
            devicesListProperties.Add(() => rootPoco.AverageRamConsumption, new Property(typeof(int), true, "QueryRam_Consumption"));

            Property state = new Property(null, true, "QueryDeviceHealth_State");
            // State alone has DevicesListFilter set to false.
            state.DevicesListFilter = false;
            devicesListProperties.Add(() => rootPoco.State, state);
        }
    }
}
