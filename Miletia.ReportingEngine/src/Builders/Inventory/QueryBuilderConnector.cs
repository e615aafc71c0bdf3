/*
 * Maps five PortConnectorPoco properties (Interface, Manufacturer, Model, Serial and Type) to
 * NHibernate projections. GetProperty<T> dispatches on the property name to one helper per
 * property. Each helper projects straight off the inherited rootPoco when T is PortConnectorPoco.
 * For any other T, it projects through an alias named connector. The builder registers no list
 * properties, sets up no sub-builders and adds no joins, so the connector alias is never created
 * by this class.
 */
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderConnector : QueryBuilder<Manager.Common.Domain.Inventory.PortConnectorPoco>
    {
        public QueryBuilderConnector(ISession session) : base(session) { }

        protected override void InitializeSubBuilders() { }

        protected override void InitializeProperties() { }

        /// <summary>
        /// The nameof labels keep the cases tied to PortConnectorPoco's member names. A name
        /// outside the five, for example "Speed", matches no case and returns null.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection result = null;

            switch (property)
            {
                case nameof(PortConnectorPoco.Interface):
                    result = GetInterfaceProjection<T>();
                    break;

                case nameof(PortConnectorPoco.Manufacturer):
                    result = GetManufacturerProjection<T>();
                    break;

                case nameof(PortConnectorPoco.Model):
                    result = GetModelProjection<T>();
                    break;

                case nameof(PortConnectorPoco.Serial):
                    result = GetSerialProjection<T>();
                    break;

                case nameof(PortConnectorPoco.Type):
                    result = GetTypeProjection<T>();
                    break;
            }

            return result;
        }

        /// <summary>
        /// The connector local is never assigned; QueryOver takes its variable name as the alias.
        /// GetInterfaceProjection&lt;PortConnectorPoco&gt;() therefore targets rootPoco.Interface,
        /// while any other T yields connector.Interface.
        /// </summary>
        private IProjection GetInterfaceProjection<T>()
        {
            PortConnectorPoco connector = null;
            if (typeof(T) == typeof(PortConnectorPoco))
                return Projections.Property<T>(x => rootPoco.Interface);

            return Projections.Property<T>(x => connector.Interface);
        }

        /// <summary>
        /// Same root-or-alias choice as Interface, applied to Manufacturer.
        /// </summary>
        private IProjection GetManufacturerProjection<T>()
        {
            PortConnectorPoco connector = null;
            if (typeof(T) == typeof(PortConnectorPoco))
                return Projections.Property<T>(x => rootPoco.Manufacturer);

            return Projections.Property<T>(x => connector.Manufacturer);
        }

        private IProjection GetModelProjection<T>()
        {
            PortConnectorPoco connector = null;
            if (typeof(T) == typeof(PortConnectorPoco))
                return Projections.Property<T>(x => rootPoco.Model);

            return Projections.Property<T>(x => connector.Model);
        }

        private IProjection GetSerialProjection<T>()
        {
            PortConnectorPoco connector = null;
            if (typeof(T) == typeof(PortConnectorPoco))
                return Projections.Property<T>(x => rootPoco.Serial);

            return Projections.Property<T>(x => connector.Serial);
        }

        /// <summary>
        /// Type follows the same pattern; the member name Type is the property, not System.Type.
        /// </summary>
        private IProjection GetTypeProjection<T>()
        {
            PortConnectorPoco connector = null;
            if (typeof(T) == typeof(PortConnectorPoco))
                return Projections.Property<T>(x => rootPoco.Type);

            return Projections.Property<T>(x => connector.Type);
        }

        /// <summary>
        /// Adds nothing to the query, so no join or alias is created by this builder.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin) { }
    }
}
