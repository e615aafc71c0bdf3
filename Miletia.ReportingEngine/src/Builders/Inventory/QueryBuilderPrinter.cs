/*
 * Resolves printer report column names to NHibernate projections over DevicePrinterPoco.
 * GetProperty matches five names (Driver, Manufacturer, Model, Port and Serial) and delegates to a
 * helper for each. Every helper reads the property through rootPoco when T is DevicePrinterPoco
 * and through the alias printer for any other T. The setup and join hooks are empty.
 */
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.ReportingEngine;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderPrinter : QueryBuilder<DevicePrinterPoco>
    {
        public QueryBuilderPrinter(ISession session) : base(session)
        {
        }

        /// <summary>
        /// No nested builders or computed properties are registered, here or in
        /// InitializeProperties.
        /// </summary>
        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
        }

        /// <summary>
        /// The match is exact and case-sensitive. An unlisted name, including one the pointing
        /// builder accepts such as Caption, leaves projection null, and null is returned.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection projection = null;

            switch (property)
            {
                case "Driver":
                    projection = GetDriverProjection<T>();
                    break;
                case "Manufacturer":
                    projection = GetManufacturerProjection<T>();
                    break;
                case "Model":
                    projection = GetModelProjection<T>();
                    break;
                case "Port":
                    projection = GetPortProjection<T>();
                    break;
                case "Serial":
                    projection = GetSerialProjection<T>();
                    break;
            }

            return projection;
        }

        private IProjection GetDriverProjection<T>()
        {
            // Only the variable's name is used: NHibernate turns the lambda into the path
            // printer.Driver. A query rooted on another type must therefore have joined
            // DevicePrinterPoco under the alias printer.
            DevicePrinterPoco printer = null;
            if (typeof(T) == typeof(DevicePrinterPoco))
            {
                return Projections.Property<T>(x => rootPoco.Driver);
            }
            return Projections.Property<T>(x => printer.Driver);
        }

        private IProjection GetManufacturerProjection<T>()
        {
            DevicePrinterPoco printer = null;
            if (typeof(T) == typeof(DevicePrinterPoco))
            {
                return Projections.Property<T>(x => rootPoco.Manufacturer);
            }
            return Projections.Property<T>(x => printer.Manufacturer);
        }

        private IProjection GetModelProjection<T>()
        {
            DevicePrinterPoco printer = null;
            if (typeof(T) == typeof(DevicePrinterPoco))
            {
                return Projections.Property<T>(x => rootPoco.Model);
            }
            return Projections.Property<T>(x => printer.Model);
        }

        private IProjection GetPortProjection<T>()
        {
            DevicePrinterPoco printer = null;
            if (typeof(T) == typeof(DevicePrinterPoco))
            {
                return Projections.Property<T>(x => rootPoco.Port);
            }
            return Projections.Property<T>(x => printer.Port);
        }

        private IProjection GetSerialProjection<T>()
        {
            DevicePrinterPoco printer = null;
            if (typeof(T) == typeof(DevicePrinterPoco))
            {
                return Projections.Property<T>(x => rootPoco.Serial);
            }
            return Projections.Property<T>(x => printer.Serial);
        }

        /// <summary>
        /// Adds no join. When T differs from DevicePrinterPoco, the printer alias must already be
        /// present in the query for these projections to resolve.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
