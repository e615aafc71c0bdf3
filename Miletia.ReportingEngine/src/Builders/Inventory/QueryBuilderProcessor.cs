/*
 * Builds NHibernate projections for processor report columns of two kinds. Six plain columns read
 * a ProcessorPoco property through rootPoco or through the alias processor, as the other device
 * builders do. Four per-inventory aggregates (Quantity, TotalCores, UniqModel and
 * UniqArchitecture) are hand-written SQL keyed by an inventory Id. Under MySQL the subquery text
 * is inlined; otherwise it first goes through the four-argument CreateSqlFunction overload, and
 * the three-argument overload then combines it with the inventory Id projection.
 * InitializeProperties registers those four as counters, and "*" returns all processor columns
 * while replacing the builder's Transformer.
 */
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Dao.Dialect;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.ReportingEngine;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderProcessor : QueryBuilder<ProcessorPoco>
    {
        private const string Quantity = @"SELECT count(*) FROM wp_processor processor WHERE processor.inventory_Id = {0}";
        private const string TotalCores = @"SELECT sum(processor.Cores) FROM wp_processor processor WHERE processor.inventory_Id = {0}";
        private const string UniqModelMySql = @"(SELECT hardware.Model FROM wp_processor processor inner join wp_hardware hardware on processor.HardwareEntity_id = hardware.Id WHERE processor.inventory_Id = ?1 LIMIT 1)";
        private const string UniqModelSqlServer = @"SELECT top 1 hardware.Model FROM wp_processor processor inner join wp_hardware hardware on processor.HardwareEntity_id = hardware.Id WHERE processor.inventory_Id = @InventoryId";
        private const string UniqArchitectureMySql = @"(SELECT processor.Architecture FROM wp_processor processor inner join wp_hardware hardware on processor.HardwareEntity_id = hardware.Id WHERE processor.inventory_Id = ?1 LIMIT 1)";
        private const string UniqArchitectureSqlServer = @"SELECT top 1 processor.Architecture FROM wp_processor processor inner join wp_hardware hardware on processor.HardwareEntity_id = hardware.Id WHERE processor.inventory_Id = @InventoryId";

        public QueryBuilderProcessor(ISession session) : base(session)
        {
        }

        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
            // The keys are the same strings GetProperty switches on. Each entry carries its result
            // type (int or string) and a resource key, and all four are flagged IsCounter. Only
            // UniqArchitecture passes false as the second constructor argument.
            devicesListProperties.Add(() => "Quantity", new Property(typeof(int), true, "QueryProcessors_Quantity") { IsCounter = true });
            devicesListProperties.Add(() => "UniqModel", new Property(typeof(string), true, "QueryProcessors_UniqModel") { IsCounter = true });
            devicesListProperties.Add(() => "TotalCores", new Property(typeof(int), true, "QueryProcessors_TotalCores") { IsCounter = true });
            devicesListProperties.Add(() => "UniqArchitecture", new Property(typeof(string), false, "QueryProcessors_Architecture") { IsCounter = true });
        }

        /// <summary>
        /// Unknown or differently cased names fall through and return null. The four aggregate
        /// names build SQL subqueries, and "*" also changes builder state.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection projection = null;

            switch (property)
            {
                case "UniqArchitecture":
                    projection = GetUniqArchitectureProjection<T>();
                    break;
                case "Quantity":
                    projection = GetQuantityProjection<T>();
                    break;
                case "*":
                    projection = GetProcessorsDataProjection<T>();
                    break;
                case "TotalCores":
                    projection = GetTotalCoresProjection<T>();
                    break;
                case "UniqModel":
                    projection = GetUniqModelProjection<T>();
                    break;
                case "Model":
                    projection = GetModelProjection<T>();
                    break;
                case "Architecture":
                    projection = GetArchitectureProjection<T>();
                    break;
                case "Cores":
                    projection = GetCoresProjection<T>();
                    break;
                case "Frequency":
                    projection = GetFrequencyProjection<T>();
                    break;
                case "Manufacturer":
                    projection = GetManufacturerProjection<T>();
                    break;
                case "Serial":
                    projection = GetSerialProjection<T>();
                    break;
            }

            return projection;
        }

        private IProjection GetQuantityProjection<T>()
        {
            InventoryPoco inventory = null;
            IProjection[] projections;
            // The inventory Id is read through rootPoco when T is InventoryPoco and through the
            // alias inventory otherwise. This one-element array is the argument list handed to
            // CreateSqlFunction with the SQL below. The TotalCores, UniqArchitecture and UniqModel
            // helpers repeat the same selection.
            if (typeof(T) == typeof(InventoryPoco))
            {
                projections = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                projections = new IProjection[] { Projections.Property(() => inventory.Id) };
            }

            // Under MySQL the filled template is wrapped in parentheses and used directly.
            // Otherwise the four-argument overload receives a name, the result type, the body with
            // @InventoryId in place and a declaration of @InventoryId as varchar(max). Its
            // returned string is then used where the inline subquery would go.
            var sql = DialectExtensions.IsMySqlDialect
                ? string.Format("({0})", string.Format(Quantity, "?1"))
                : CreateSqlFunction("Quantity", typeof(int),
                    string.Format(Quantity, "@InventoryId"),
                    "@InventoryId varchar(max)");

            // The three-argument overload combines whichever SQL was chosen with the inventory Id
            // projection and the int result type into the final projection.
            return CreateSqlFunction(sql, typeof(int), projections);
        }

        private IProjection GetProcessorsDataProjection<T>()
        {
            ProcessorPoco processor = null;
            // The builder's Transformer field is replaced with a Transformer<ProcessorPoco> as a
            // side effect, and in this builder only the "*" path sets it. T is ignored: every
            // column is read through the alias processor, even when T is ProcessorPoco.
            Transformer = new Transformer<ProcessorPoco>();
            // Each of the seven columns is aliased with the name of the ProcessorPoco property it
            // reads.
            return Projections.ProjectionList()
                .Add(Projections.Property(() => processor.Id), "Id")
                .Add(Projections.Property(() => processor.Manufacturer), "Manufacturer")
                .Add(Projections.Property(() => processor.Model), "Model")
                .Add(Projections.Property(() => processor.Frequency), "Frequency")
                .Add(Projections.Property(() => processor.Cores), "Cores")
                .Add(Projections.Property(() => processor.Architecture), "Architecture")
                .Add(Projections.Property(() => processor.Serial), "Serial");
        }

        private IProjection GetTotalCoresProjection<T>()
        {
            InventoryPoco inventory = null;
            IProjection[] projections;
            
            if (typeof(T) == typeof(InventoryPoco))
            {
                projections = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                projections = new IProjection[] { Projections.Property(() => inventory.Id) };
            }

            var sql = DialectExtensions.IsMySqlDialect
                ? string.Format("({0})", string.Format(TotalCores, "?1"))
                : CreateSqlFunction("TotalCores", typeof(int),
                    string.Format(TotalCores, "@InventoryId"),
                    "@InventoryId varchar(max)");

            return CreateSqlFunction(sql, typeof(int), projections);
        }

        private IProjection GetUniqArchitectureProjection<T>()
        {
            InventoryPoco inventory = null;
            IProjection[] projections;
            
            if (typeof(T) == typeof(InventoryPoco))
            {
                projections = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                projections = new IProjection[] { Projections.Property(() => inventory.Id) };
            }

            // UniqArchitecture and UniqModel skip string.Format. The MySQL constant is used as is,
            // and the SQL Server constant already names @InventoryId, so it goes straight into the
            // four-argument overload with a string result type.
            var sql = DialectExtensions.IsMySqlDialect
                ? UniqArchitectureMySql
                : CreateSqlFunction("UniqArchitecture", typeof(string),
                    UniqArchitectureSqlServer,
                    "@InventoryId varchar(max)");

            return CreateSqlFunction(sql, typeof(string), projections);
        }

        private IProjection GetUniqModelProjection<T>()
        {
            InventoryPoco inventory = null;
            IProjection[] projections;
            
            if (typeof(T) == typeof(InventoryPoco))
            {
                projections = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                projections = new IProjection[] { Projections.Property(() => inventory.Id) };
            }

            var sql = DialectExtensions.IsMySqlDialect
                ? UniqModelMySql
                : CreateSqlFunction("UniqModel", typeof(string),
                    UniqModelSqlServer,
                    "@InventoryId varchar(max)");

            return CreateSqlFunction(sql, typeof(string), projections);
        }

        private IProjection GetArchitectureProjection<T>()
        {
            ProcessorPoco processor = null;
            // This and the five helpers after it pick rootPoco when T is ProcessorPoco, and
            // otherwise the path processor.<property>. That path needs ProcessorPoco joined under
            // the alias processor, because NHibernate takes the alias from the variable name.
            if (typeof(T) == typeof(ProcessorPoco))
            {
                return Projections.Property<T>(x => rootPoco.Architecture);
            }
            return Projections.Property<T>(x => processor.Architecture);
        }

        private IProjection GetCoresProjection<T>()
        {
            ProcessorPoco processor = null;
            if (typeof(T) == typeof(ProcessorPoco))
            {
                return Projections.Property<T>(x => rootPoco.Cores);
            }
            return Projections.Property<T>(x => processor.Cores);
        }

        private IProjection GetFrequencyProjection<T>()
        {
            ProcessorPoco processor = null;
            if (typeof(T) == typeof(ProcessorPoco))
            {
                return Projections.Property<T>(x => rootPoco.Frequency);
            }
            return Projections.Property<T>(x => processor.Frequency);
        }

        private IProjection GetManufacturerProjection<T>()
        {
            ProcessorPoco processor = null;
            if (typeof(T) == typeof(ProcessorPoco))
            {
                return Projections.Property<T>(x => rootPoco.Manufacturer);
            }
            return Projections.Property<T>(x => processor.Manufacturer);
        }

        private IProjection GetModelProjection<T>()
        {
            ProcessorPoco processor = null;
            if (typeof(T) == typeof(ProcessorPoco))
            {
                return Projections.Property<T>(x => rootPoco.Model);
            }
            return Projections.Property<T>(x => processor.Model);
        }

        private IProjection GetSerialProjection<T>()
        {
            ProcessorPoco processor = null;
            if (typeof(T) == typeof(ProcessorPoco))
            {
                return Projections.Property<T>(x => rootPoco.Serial);
            }
            return Projections.Property<T>(x => processor.Serial);
        }

        /// <summary>
        /// Adds no join. When T is not the root type, the inventory and processor aliases used
        /// above must already exist in the query.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
