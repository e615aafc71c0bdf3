/*
 * Builds NHibernate projections and filters for installed-application data in reports.
 * InitializeProperties registers the selectable names. GetProperty maps a name to a column
 * projection, and GetFilter turns Name, Version or Publisher into a criterion built from raw SQL
 * count templates. Each single-column projection reads rootPoco when T is ApplicationInstalledPoco
 * and otherwise uses the alias named by a null local, so the same column works whether this entity
 * is the query root or reached through an alias. Selecting "*" also replaces the shared
 * Transformer, and Count yields a per-inventory subquery count.
 */
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Linq.Expressions;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderApplicationInstalled : QueryBuilder<ApplicationInstalledPoco>
    {
        const string ApplicationsQuantity = "SELECT count(*) FROM wp_system_application_installed applications_installed WHERE applications_installed.inventory_Id = {0}";
    
        /// <summary>
        /// Exact-match variant: {0} is the inventory id, {2} is spliced in as a column name and {1}
        /// as the compared value, so the placeholder order in the text differs from the
        /// String.Format argument order.
        /// </summary>
        const string CustomApplicationQuantity = "SELECT count(*) FROM wp_system_application_installed applications_installed WHERE applications_installed.inventory_Id = {0} and applications_installed.{2} = {1}";
        
        /// <summary>
        /// Same count as CustomApplicationQuantity but compared with LIKE; GetFilter hands both
        /// templates to the shared helper.
        /// </summary>
        const string LikeCustomApplicationQuantity = "SELECT count(*) FROM wp_system_application_installed applications_installed WHERE applications_installed.inventory_Id = {0} and applications_installed.{2} LIKE {1}";

        public QueryBuilderApplicationInstalled(ISession session) : base(session, null, 0)
        {
        }

        /// <summary>
        /// Left empty, so this builder registers no sub-builders.
        /// </summary>
        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
            // Count is flagged IsCounter; GetProperty answers it with the per-inventory count
            // subquery rather than a mapped column.
            devicesListProperties.Add(() => "Count", new Property(typeof(int), true, "QueryApplicationsInstalled_Count") { IsCounter = true });
            // Registered with a null type; GetProperty answers "*" with a list of nine columns
            // rather than a single value.
            devicesListProperties.Add(() => "*", new Property(null, false, "QueryApplicationsInstalled_All"));
            // Name, Publisher and Version set UseContains, and they are exactly the three names
            // GetFilter turns into a criterion.
            devicesListProperties.Add(() => "Name", new Property(typeof(string), false, "QueryApplicationsInstalled_Name") { UseContains = true });
            devicesListProperties.Add(() => "Publisher", new Property(typeof(string), false, "QueryApplicationsInstalled_Publisher") { UseContains = true });
            devicesListProperties.Add(() => "Version", new Property(typeof(string), false, "QueryApplicationsInstalled_Version") { UseContains = true });
        }

        /// <summary>
        /// Maps a property name to its projection, with case-sensitive matching. Any name without a
        /// case, including one that differs only in case, returns null. Id, Architecture,
        /// Description, InstallDate, InstalledSize and Section have cases here but no entry in
        /// InitializeProperties.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection projection = null;
            switch (property)
            {
                case "Count":
                    projection = GetQuantityProjection<T>();
                    break;
                case "*":
                    // This call also swaps the builder's Transformer, so selecting "*" changes how
                    // result rows are shaped, not only which columns are read.
                    projection = GetApplicationsInstalledDataProjection<T>();
                    break;
                case "Id":

                    projection = GetIdProjection<T>();
                    break;
                case "Architecture":
                    projection = GetArchitectureProjection<T>();
                    break;
                case "Description":
                    projection = GetDescriptionProjection<T>();
                    break;
                case "InstallDate":
                    projection = GetInstallDateProjection<T>();
                    break;
                case "InstalledSize":
                    projection = GetInstalledSizeProjection<T>();
                    break;
                case "Name":
                    projection = GetNameProjection<T>();
                    break;
                case "Publisher":
                    projection = GetPublisherProjection<T>();
                    break;
                case "Section":
                    projection = GetSectionProjection<T>();
                    break;
                case "Version":
                    projection = GetVersionProjection<T>();
                    break;
            }
            return projection;
        }

        /// <summary>
        /// Only Name, Version and Publisher yield a criterion, and every other property returns
        /// null. The property name and value go to the helper along with both templates, whose {2}
        /// and {1} slots take a column and a value.
        /// </summary>
        protected override ICriterion GetFilter<T>(string property, object value)
        {
            ICriterion criterion = null;
            switch (property)
            {
                case "Name":
                    criterion = GetInventoryFilterCustom<T>(property, value, LikeCustomApplicationQuantity, CustomApplicationQuantity);
                    break;
                case "Version":
                    criterion = GetInventoryFilterCustom<T>(property, value, LikeCustomApplicationQuantity, CustomApplicationQuantity);
                    break;
                case "Publisher":
                    criterion = GetInventoryFilterCustom<T>(property, value, LikeCustomApplicationQuantity, CustomApplicationQuantity);
                    break;
            }

            return criterion;
        }

        /// <summary>
        /// Builds a scalar count of installed applications per inventory. The id comes from
        /// rootPoco when T is InventoryPoco and otherwise from the alias named by the null local
        /// inventory; the lambda only names that alias and never dereferences it.
        /// </summary>
        private IProjection GetQuantityProjection<T>()
        {
            InventoryPoco inventory = null;
            IProjection[] sqlProjection;
            if (typeof(T) == typeof(InventoryPoco))
            {
                sqlProjection = new IProjection[] { (Projections.Property(() => rootPoco.Id)) };
            }
            else
            {
                sqlProjection = new IProjection[] { (Projections.Property(() => inventory.Id)) };
            }

            // On MySQL the template is inlined as a parenthesised subquery with ?1 for the id. On
            // other dialects, CreateSqlFunction receives a name, an int return type, a body that
            // uses @InventoryId and that parameter's declaration, and its string result is used
            // instead.
            string sqlFunction = Miletia.Dao.Dialect.DialectExtensions.IsMySqlDialect ? "(" + String.Format(ApplicationsQuantity, "?1") + ")" :
            CreateSqlFunction("ApplicationsQuantity", typeof(int), String.Format(ApplicationsQuantity, "@InventoryId"), "@InventoryId varchar(max)");

            // The id projection chosen above is passed as the argument to whichever function text
            // the dialect check produced.
            return CreateSqlFunction(sqlFunction, typeof(int), sqlProjection);
        }

        /// <summary>
        /// Returns all nine columns, each aliased by its own property name. Unlike the
        /// single-column getters, it always reads through the applicationInstalled alias and never
        /// uses T.
        /// </summary>
        private IProjection GetApplicationsInstalledDataProjection<T>()
        {
            ApplicationInstalledPoco applicationInstalled = null;
            Transformer = new Transformer<ApplicationInstalledPoco>();

            return Projections.ProjectionList()
                .Add(Projections.Property(() => applicationInstalled.Id), "Id")
                .Add(Projections.Property(() => applicationInstalled.Publisher), "Publisher")
                .Add(Projections.Property(() => applicationInstalled.Name), "Name")
                .Add(Projections.Property(() => applicationInstalled.Version), "Version")
                .Add(Projections.Property(() => applicationInstalled.InstallDate), "InstallDate")
                .Add(Projections.Property(() => applicationInstalled.Description), "Description")
                .Add(Projections.Property(() => applicationInstalled.InstalledSize), "InstalledSize")
                .Add(Projections.Property(() => applicationInstalled.Architecture), "Architecture")
                .Add(Projections.Property(() => applicationInstalled.Section), "Section");
        }

        /// <summary>
        /// Each single-column getter below follows this shape: it reads rootPoco when the query
        /// root is ApplicationInstalledPoco, and otherwise the alias named by the null local, which
        /// the expression only inspects.
        /// </summary>
        private IProjection GetIdProjection<T>()
        {
            ApplicationInstalledPoco applicationInstalled = null;
            if (typeof(T) == typeof(ApplicationInstalledPoco))
            {
                return Projections.Property<T>(x => rootPoco.Id);
            }

            return Projections.Property<T>(x => applicationInstalled.Id);
        }

        private IProjection GetArchitectureProjection<T>()
        {
            ApplicationInstalledPoco applicationInstalled = null;
            if (typeof(T) == typeof(ApplicationInstalledPoco))
            {
                return Projections.Property<T>(x => rootPoco.Architecture);
            }

            return Projections.Property<T>(x => applicationInstalled.Architecture);
        }

        private IProjection GetDescriptionProjection<T>()
        {
            ApplicationInstalledPoco applicationInstalled = null;
            if (typeof(T) == typeof(ApplicationInstalledPoco))
            {
                return Projections.Property<T>(x => rootPoco.Description);
            }

            return Projections.Property<T>(x => applicationInstalled.Description);
        }

        private IProjection GetInstallDateProjection<T>()
        {
            ApplicationInstalledPoco applicationInstalled = null;
            if (typeof(T) == typeof(ApplicationInstalledPoco))
            {
                return Projections.Property<T>(x => rootPoco.InstallDate);
            }

            return Projections.Property<T>(x => applicationInstalled.InstallDate);
        }

        private IProjection GetInstalledSizeProjection<T>()
        {
            ApplicationInstalledPoco applicationInstalled = null;
            if (typeof(T) == typeof(ApplicationInstalledPoco))
            {
                return Projections.Property<T>(x => rootPoco.InstalledSize);
            }

            return Projections.Property<T>(x => applicationInstalled.InstalledSize);
        }

        private IProjection GetNameProjection<T>()
        {
            ApplicationInstalledPoco applicationInstalled = null;
            if (typeof(T) == typeof(ApplicationInstalledPoco))
            {
                return Projections.Property<T>(x => rootPoco.Name);
            }

            return Projections.Property<T>(x => applicationInstalled.Name);
        }

        private IProjection GetPublisherProjection<T>()
        {
            ApplicationInstalledPoco applicationInstalled = null;
            if (typeof(T) == typeof(ApplicationInstalledPoco))
            {
                return Projections.Property<T>(x => rootPoco.Publisher);
            }

            return Projections.Property<T>(x => applicationInstalled.Publisher);
        }

        private IProjection GetSectionProjection<T>()
        {
            ApplicationInstalledPoco applicationInstalled = null;
            if (typeof(T) == typeof(ApplicationInstalledPoco))
            {
                return Projections.Property<T>(x => rootPoco.Section);
            }

            return Projections.Property<T>(x => applicationInstalled.Section);
        }

        private IProjection GetVersionProjection<T>()
        {
            ApplicationInstalledPoco applicationInstalled = null;
            if (typeof(T) == typeof(ApplicationInstalledPoco))
            {
                return Projections.Property<T>(x => rootPoco.Version);
            }

            return Projections.Property<T>(x => applicationInstalled.Version);
        }

        /// <summary>
        /// Left empty, so an alias request for this builder adds no join and leaves the query
        /// unchanged whatever forceJoin is.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin = false)
        {
        }
    }
}
