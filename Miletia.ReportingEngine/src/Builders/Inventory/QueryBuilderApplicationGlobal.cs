/*
 * Builds NHibernate projections and filters for reports over global application records and their
 * links to agents. InitializeProperties registers the names offered, GetProperty turns a name into
 * a single column, a per-agent count subquery or a full-row projection list, and GetFilter turns a
 * name and value into an existence test over the application/agent link table. The SQL for the
 * count and the filters is inlined as a parenthesized subquery on MySQL and wrapped in a named
 * function through CreateSqlFunction on other dialects. AddJoinAlias and InitializeSubBuilders are
 * left empty.
 */
namespace Miletia.ReportingEngine.Builders.Inventory
{
    using System;
    using System.Linq.Expressions;
    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Manager.Common.Domain.Inventory;
    using NHibernate;
    using NHibernate.Criterion;
    using Property = Miletia.ReportingEngine.Builders.Property;

    public class QueryBuilderApplicationGlobal : QueryBuilder<ApplicationGlobalPoco>
    {
        private const string ApplicationsQuantity = "SELECT count(*) FROM wp_application_global_agent application_global_agent WHERE application_global_agent.Agent_Id = {0}";
        /// <summary>
        /// Yields 1 when the agent has at least one linked application whose column {2} equals {1},
        /// else 0; {2} is replaced with a property name before {0} and {1} are formatted.
        /// </summary>
        private const string CustomApplicationQuantity = "SELECT CASE WHEN EXISTS " +
                                                          "(SELECT 1 FROM wp_application_global application_global INNER JOIN wp_application_global_agent application_global_agent ON application_global_agent.Application_Id = application_global.Id WHERE application_global_agent.Agent_Id = {0} and application_global.{2} = {1}) " +
                                                          "THEN 1 ELSE 0 END";

        /// <summary>
        /// Same test as CustomApplicationQuantity but matched with LIKE; chosen when GetLikeValue
        /// alters the filter value.
        /// </summary>
        private const string LikeCustomApplicationQuantity = "SELECT CASE WHEN EXISTS " +
                                                            "(SELECT 1 FROM wp_application_global application_global INNER JOIN wp_application_global_agent application_global_agent ON application_global_agent.Application_Id = application_global.Id WHERE application_global_agent.Agent_Id = {0} and application_global.{2} LIKE {1}) " +
                                                            "THEN 1 ELSE 0 END";

        public QueryBuilderApplicationGlobal(ISession session) : base(session, null, 0) { }

        protected override void InitializeSubBuilders() { }

        protected override void InitializeProperties()
        {
            // Keys are lambdas returning literal names that must match the case labels in
            // GetProperty and the name check in GetFilter; Count is flagged as a counter and the
            // string columns set UseContains. Id is handled by GetProperty but is not registered
            // here.
            devicesListProperties.Add(() => "Count", new Property(typeof(int), false, "QueryApplicationsInstalled_Count") { IsCounter = true });
            devicesListProperties.Add(() => "*", new Property(null, false, "QueryApplicationsInstalled_All"));
            devicesListProperties.Add(() => "Name", new Property(typeof(string), true, "QueryApplicationsInstalled_Name") { UseContains = true });
            devicesListProperties.Add(() => "Publisher", new Property(typeof(string), true, "QueryApplicationsInstalled_Publisher") { UseContains = true });
            devicesListProperties.Add(() => "Version", new Property(typeof(string), true, "QueryApplicationsInstalled_Version") { UseContains = true });
            devicesListProperties.Add(() => "WingetAvailableVersion", new Property(typeof(string), false, "QueryApplicationsInstalled_WingetAvailableVersion") { UseContains = true });
            devicesListProperties.Add(() => "WingetAvailablePackageName", new Property(typeof(string), false, "QueryApplicationsInstalled_WingetAvailablePackageName") { UseContains = true });
            // Enum-typed column, registered without UseContains, unlike the string columns above.
            devicesListProperties.Add(() => "WingetAvailableUpdate", new Property(typeof(WingetUpdateStatus), false, "QueryApplicationsInstalled_WingetAvailableUpdate"));
        }

        protected override IProjection GetProperty<T>(string property)
        {
            IProjection propertyProjection = null;
            // Unrecognized names fall through and yield null. Count builds a per-agent subquery, *
            // builds the full row projection and replaces Transformer, and the remaining names map
            // to single columns.
            switch (property)
            {
                case "Count":
                    propertyProjection = GetQuantityProjection();
                    break;
                case "*":
                    propertyProjection = GetApplicationsGlobalDataProjection();
                    break;
                case "Id":
                    propertyProjection = GetIdProjection<T>();
                    break;
                case "Name":
                    propertyProjection = GetNameProjection<T>();
                    break;
                case "Publisher":
                    propertyProjection = GetPublisherProjection<T>();
                    break;
                case "Version":
                    propertyProjection = GetVersionProjection<T>();
                    break;
                case "WingetAvailableVersion":
                    propertyProjection = GetWingetAvailableVersionProjection<T>();
                    break;
                case "WingetAvailablePackageName":
                    propertyProjection = GetWingetAvailablePackageNameProjection<T>();
                    break;
                case "WingetAvailableUpdate":
                    propertyProjection = GetWingetAvailableUpdateProjection<T>();
                    break;
            }

            return propertyProjection;
        }

        protected override ICriterion GetFilter<T>(string property, object value)
        {
            ICriterion filter = null;

            // Only these six names reach GetAgentFilterCustom, so only they are ever spliced into
            // the SQL as a column name; any other name, including Count and *, gets a null filter.
            if(property == "Name" || property == "Version" || property == "Publisher" || property == "WingetAvailableVersion" || property == "WingetAvailablePackageName" || property == "WingetAvailableUpdate")
            {
                filter = GetAgentFilterCustom<T>(property, value, LikeCustomApplicationQuantity, CustomApplicationQuantity);
            }

            return filter;
        }

        /// <summary>
        /// Builds a criterion that holds when the EXISTS subquery returns 1. Example on MySQL with
        /// property Name and value Chrome, where GetLikeValue returns the text unchanged: useLike
        /// is false, the equality template becomes (SELECT CASE WHEN EXISTS (... Agent_Id = ?1 and
        /// application_global.Name = ?2) THEN 1 ELSE 0 END), and the two arguments fill ?1 and ?2.
        /// </summary>
        private ICriterion GetAgentFilterCustom<T>(string property, object value, string likeValueCustomFunction, string valueCustomFunction)
        {
            AgentPoco agent = null;
            IProjection[] arguments;
            string filterValue = GetLikeValue(value.ToString());
            // LIKE matching is detected by comparing strings. If GetLikeValue returns the same
            // text, the original value object, not its string form, becomes the constant.
            bool useLike = !value.ToString().Equals(filterValue);
            IProjection valueProjection = Projections.Constant(useLike ? filterValue : value);
           
            // The first argument fills the Agent_Id slot. It is rootPoco.Id when the query root is
            // the application type; otherwise it is the Id of the agent alias, whose null local is
            // only read as an expression.
            if(typeof(T) == typeof(ApplicationGlobalPoco))
            {
                arguments = new IProjection[] { Projections.Property(() => rootPoco.Id), valueProjection};
            }
            else
            {
                arguments = new IProjection[] { Projections.Property(() => agent.Id), valueProjection};
            }

            string sqlFunction;
            string functionValue = useLike ? likeValueCustomFunction : valueCustomFunction;
            // Replace must run before string.Format, because Format with two arguments would throw
            // FormatException on the {2} placeholder.
            functionValue = functionValue.Replace("{2}", property);

            if (Miletia.Dao.Dialect.DialectExtensions.IsMySqlDialect)
            {
                // MySQL gets the subquery inline in parentheses, with positional ?1 and ?2 for the
                // two arguments.
                sqlFunction = string.Format("({0})", string.Format(functionValue, "?1" , "?2"));
            }
            else
            {
                // Other dialects get one named function per property,
                // CustomGlobalApplicationFilter followed by the property name, declared with two
                // varchar(max) parameters. The returned string is then used as the function text
                // below.
                sqlFunction = CreateSqlFunction("CustomGlobalApplicationFilter" + property, typeof(int), string.Format(functionValue, "@AgentId", string.Format("@{0}", property)), new string[2] { "@AgentId varchar(max)", string.Format("@{0} varchar(max)", property) });
            }

            // The template yields only 0 or 1, so greater than zero means at least one matching
            // application.
            return Restrictions.Gt(CreateSqlFunction(sqlFunction, typeof(int), arguments), 0);
        }

        #region GetProperties

        /// <summary>
        /// Returns the number of link rows whose Agent_Id equals rootPoco.Id. It uses the same
        /// split between a MySQL inline subquery and a named function as GetAgentFilterCustom.
        /// </summary>
        private IProjection GetQuantityProjection()
        {
            IProjection[] arguments = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            string sqlFunction;

            if (Miletia.Dao.Dialect.DialectExtensions.IsMySqlDialect)
            {
                sqlFunction = string.Format("({0})", string.Format(ApplicationsQuantity, "?1"));
            }
            else
            {
                sqlFunction = CreateSqlFunction("GlobalApplicationsQuantity", typeof(int), string.Format(ApplicationsQuantity, "@AgentId"), new string[] { "@AgentId varchar(max)" });
            }

            return CreateSqlFunction(sqlFunction, typeof(int), arguments);
        }

        private IProjection GetApplicationsGlobalDataProjection()
        {
            ApplicationGlobalPoco applicationGlobal = null;

            // Building this projection also sets Transformer, so requesting * changes how rows are
            // shaped; the aliases repeat the poco's property names.
            Transformer = new Transformer<ApplicationGlobalPoco>();
            return Projections.ProjectionList()
                .Add(Projections.Property(() => applicationGlobal.Id), "Id")
                .Add(Projections.Property(() => applicationGlobal.Publisher), "Publisher")
                .Add(Projections.Property(() => applicationGlobal.Name), "Name")
                .Add(Projections.Property(() => applicationGlobal.Version), "Version")
                .Add(Projections.Property(() => applicationGlobal.WingetAvailableVersion), "WingetAvailableVersion")
                .Add(Projections.Property(() => applicationGlobal.WingetAvailablePackageName), "WingetAvailablePackageName")
                .Add(Projections.Property(() => applicationGlobal.WingetAvailableUpdate), "WingetAvailableUpdate");
        }

        /// <summary>
        /// Each single-column getter below follows one pattern: when T is the application type the
        /// column comes from rootPoco, otherwise from the applicationGlobal alias. The null local
        /// is never dereferenced; NHibernate only reads it as a lambda expression.
        /// </summary>
        private IProjection GetIdProjection<T>()
        {
            ApplicationGlobalPoco applicationGlobal = null;

            if (typeof(T) == typeof(ApplicationGlobalPoco))
            {
                return Projections.Property<T>(x => rootPoco.Id);
            }

            return Projections.Property<T>(x => applicationGlobal.Id);
        }

        private IProjection GetNameProjection<T>()
        {
            ApplicationGlobalPoco applicationGlobal = null;

            if (typeof(T) == typeof(ApplicationGlobalPoco))
            {
                return Projections.Property<T>(x => rootPoco.Name);
            }

            return Projections.Property<T>(x => applicationGlobal.Name);
        }

        private IProjection GetPublisherProjection<T>()
        {
            ApplicationGlobalPoco applicationGlobal = null;

            if (typeof(T) == typeof(ApplicationGlobalPoco))
            {
                return Projections.Property<T>(x => rootPoco.Publisher);
            }

            return Projections.Property<T>(x => applicationGlobal.Publisher);
        }

        private IProjection GetVersionProjection<T>()
        {
            ApplicationGlobalPoco applicationGlobal = null;

            if (typeof(T) == typeof(ApplicationGlobalPoco))
            {
                return Projections.Property<T>(x => rootPoco.Version);
            }

            return Projections.Property<T>(x => applicationGlobal.Version);
        }

        private IProjection GetWingetAvailableVersionProjection<T>()
        {
            ApplicationGlobalPoco applicationGlobal = null;

            if (typeof(T) == typeof(ApplicationGlobalPoco))
            {
                return Projections.Property<T>(x => rootPoco.WingetAvailableVersion);
            }

            return Projections.Property<T>(x => applicationGlobal.WingetAvailableVersion);
        }

        private IProjection GetWingetAvailablePackageNameProjection<T>()
        {
            ApplicationGlobalPoco applicationGlobal = null;

            if (typeof(T) == typeof(ApplicationGlobalPoco))
            {
                return Projections.Property<T>(x => rootPoco.WingetAvailablePackageName);
            }

            return Projections.Property<T>(x => applicationGlobal.WingetAvailablePackageName);
        }

        private IProjection GetWingetAvailableUpdateProjection<T>()
        {
            ApplicationGlobalPoco applicationGlobal = null;

            if (typeof(T) == typeof(ApplicationGlobalPoco))
            {
                return Projections.Property<T>(x => rootPoco.WingetAvailableUpdate);
            }

            return Projections.Property<T>(x => applicationGlobal.WingetAvailableUpdate);
        }

        #endregion

        /// <summary>
        /// No joins are added; the filters and the count reach the link table through their own SQL
        /// subqueries.
        /// </summary>
        protected override void AddJoinAlias<T>(NHibernate.IQueryOver<T, T> query, string alias, bool forceJoin) { }
    }
}
