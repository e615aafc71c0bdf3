/*
 * Serves motherboard columns (manufacturer, model and serial) to report queries, both as
 * registered properties and as NHibernate projections. InitializeProperties records the three
 * string columns in devicesListProperties. GetProperty turns a matching column name into a
 * projection that reads from rootPoco when the query root is MotherboardPoco, or through the alias
 * motherboard otherwise.
 */
#region

using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory;

#endregion

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderMotherboard : QueryBuilder<MotherboardPoco>
    {
        #region Constructors

        public QueryBuilderMotherboard(ISession session)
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
            // Each entry is keyed by the rootPoco member expression and declares the column as a
            // string with a label key. If a column is added here without a matching case in
            // GetProperty, GetProperty returns null for it.
            devicesListProperties.Add(() => rootPoco.Manufacturer, new Property(typeof (string), true, "QueryMotherboard_Manufacturer"));
            devicesListProperties.Add(() => rootPoco.Model, new Property(typeof (string), true, "QueryMotherboard_Model"));
            devicesListProperties.Add(() => rootPoco.Serial, new Property(typeof (string), true, "QueryMotherboard_Serial"));
        }

        /// <summary>
        /// Unlisted names return null; only the three registered columns are matched, exactly and
        /// case-sensitively.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection p = null;
            switch (property)
            {
                case "Manufacturer":
                    p = GetManufacturerProjection<T>();
                    break;
                case "Model":
                    p = GetModelProjection<T>();
                    break;
                case "Serial":
                    p = GetSerialProjection<T>();
                    break;
            }
            return p;
        }

        #endregion

        #region Projections

        private IProjection GetManufacturerProjection<T>()
        {
            // The null local exists only so its name can serve as the QueryOver alias; NHibernate
            // parses the lambda and never dereferences it.
            MotherboardPoco motherboard = null;

            if (typeof (T) == typeof (MotherboardPoco))
                return Projections.Property<T>(x => rootPoco.Manufacturer);
            return Projections.Property<T>(x => motherboard.Manufacturer);
        }

        private IProjection GetModelProjection<T>()
        {
            MotherboardPoco motherboard = null;

            if (typeof (T) == typeof (MotherboardPoco))
                return Projections.Property<T>(x => rootPoco.Model);
            return Projections.Property<T>(x => motherboard.Model);
        }

        private IProjection GetSerialProjection<T>()
        {
            MotherboardPoco motherboard = null;

            if (typeof (T) == typeof (MotherboardPoco))
                return Projections.Property<T>(x => rootPoco.Serial);
            return Projections.Property<T>(x => motherboard.Serial);
        }

        #endregion

        /// <summary>
        /// Adds no join, so the motherboard alias must come from the caller's query.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
