/*
 * Supplies NHibernate projections and list-property entries for four string properties of
 * ComputerPoco: Manufacturer, Model, Serial and TpmVersion. InitializeProperties records each one
 * in the inherited devicesListProperties, keyed by a member expression on rootPoco and paired with
 * a Property carrying its type and a string key. GetProperty<T> turns a property name into a
 * projection. When T is ComputerPoco it projects straight off rootPoco; for any other T it
 * projects through an alias named computer. The builder sets up no sub-builders and adds no joins,
 * so it never creates the computer alias itself.
 */
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderComputer : QueryBuilder<Manager.Common.Domain.Inventory.ComputerPoco>
    {
        public QueryBuilderComputer(ISession session) : base(session) { }

        protected override void InitializeSubBuilders() { }

        protected override void InitializeProperties()
        {
            // All four entries are declared as string and share the same boolean flag; only the
            // key text differs besides the member.
            devicesListProperties.Add(() => rootPoco.Manufacturer, new Property(typeof(string), true, "QueryComputer_Manufacturer"));
            devicesListProperties.Add(() => rootPoco.Model, new Property(typeof(string), true, "QueryComputer_Model"));
            devicesListProperties.Add(() => rootPoco.Serial, new Property(typeof(string), true, "QueryComputer_Serial"));
            devicesListProperties.Add(() => rootPoco.TpmVersion, new Property(typeof(string), true, "QueryComputer_TpmVersion"));
        }

        /// <summary>
        /// The case labels use nameof, so renaming a ComputerPoco property keeps the match in step.
        /// An unknown name such as "Ram" matches no case and returns null.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection result = null;

            switch (property)
            {
                case nameof(ComputerPoco.Manufacturer):
                    result = GetManufacturerProjection<T>();
                    break;

                case nameof(ComputerPoco.Model):
                    result = GetModelProjection<T>();
                    break;

                case nameof(ComputerPoco.Serial):
                    result = GetSerialProjection<T>();
                    break;

                case nameof(ComputerPoco.TpmVersion):
                    result = GetTpmVersionProjection<T>();
                    break;
            }

            return result;
        }

        /// <summary>
        /// The local computer is never assigned; QueryOver reads its variable name as an alias. So
        /// GetManufacturerProjection&lt;ComputerPoco&gt;() targets rootPoco.Manufacturer, while any
        /// other T yields the path computer.Manufacturer.
        /// </summary>
        private IProjection GetManufacturerProjection<T>()
        {
            ComputerPoco computer = null;
            if (typeof(T) == typeof(ComputerPoco))
                return Projections.Property<T>(x => rootPoco.Manufacturer);

            return Projections.Property<T>(x => computer.Manufacturer);
        }

        /// <summary>
        /// Same two-way choice as Manufacturer, for Model.
        /// </summary>
        private IProjection GetModelProjection<T>()
        {
            ComputerPoco computer = null;
            if (typeof(T) == typeof(ComputerPoco))
                return Projections.Property<T>(x => rootPoco.Model);

            return Projections.Property<T>(x => computer.Model);
        }

        private IProjection GetSerialProjection<T>()
        {
            ComputerPoco computer = null;
            if (typeof(T) == typeof(ComputerPoco))
                return Projections.Property<T>(x => rootPoco.Serial);

            return Projections.Property<T>(x => computer.Serial);
        }

        private IProjection GetTpmVersionProjection<T>()
        {
            ComputerPoco computer = null;
            if (typeof(T) == typeof(ComputerPoco))
                return Projections.Property<T>(x => rootPoco.TpmVersion);

            return Projections.Property<T>(x => computer.TpmVersion);
        }

        /// <summary>
        /// Does nothing, so no join for the computer alias is added to the query here.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin) { }
    }
}
