 /*
  * Builds NHibernate projections and filter criteria for point-of-service device columns in
  * inventory reports. InitializeProperties registers the names a report may ask for. GetProperty
  * turns a requested name into a projection, and GetFilter turns a filter on one of four names
  * into a criterion. Single columns are read either from the query root or from an alias named
  * pos, depending on the query's root type. The device count is a scalar subquery over
  * wp_device_pos, correlated on the inventory Id; it is inlined on MySQL and otherwise registered
  * as a named SQL function.
  */
 using NHibernate;
using NHibernate.Criterion;
using System;
using System.Linq.Expressions;
using Miletia.Common.Models.Inventory;
using Miletia.Dao.Dialect;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.ReportingEngine;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderPointOfService : QueryBuilder<DevicePointOfServicePoco>
    {
        #region Habilitation Statements

        /// <summary>
        /// Templates for correlated count subqueries over wp_device_pos. {0} takes the inventory Id
        /// reference, {1} the compared value and {2} the pos column. The equality and LIKE variants
        /// are passed together to GetInventoryFilterCustom.
        /// </summary>
        private const string PosQuantity = "SELECT count(*) FROM wp_device_pos pos WHERE pos.inventory_Id = {0}";
        private const string CustomPosQuantity = "SELECT count(*) FROM wp_device_pos pos WHERE pos.inventory_Id = {0} and pos.{2} = {1}";
        private const string LikeCustomPosQuantity = "SELECT count(*) FROM wp_device_pos pos WHERE pos.inventory_Id = {0} and pos.{2} LIKE {1}";

        #endregion

        #region Constructors & Initialization

        public QueryBuilderPointOfService(ISession session) : base(session)
        {}

        /// <summary>
        /// No nested builders: every value here comes from the pos row itself or from the count
        /// subquery.
        /// </summary>
        protected override void InitializeSubBuilders()
        {}

        protected override void InitializeProperties()
        {
            // Registers each selectable name with its value type and resource key. Count is
            // flagged as a counter, and the filterable fields carry UseContains. The "*" entry has
            // no type because it expands into the full column list built by GetPosProjection.
            this.devicesListProperties.Add((() => "Count"), new Property(typeof(int), false, "QueryPos_Count") { IsCounter = true });
            this.devicesListProperties.Add((() => "*"), new Property(null, false, "QueryPos_All"));
            this.devicesListProperties.Add((() => "LastConnectionDate"), new Property(typeof(DateTime), false, "QueryPos_LastConnectionDate") { UseContains = true });
            this.devicesListProperties.Add((() => "Model"), new Property(typeof(string), false, "QueryPos_Model") { UseContains = true });
            this.devicesListProperties.Add((() => "DeviceCategory"), new Property(typeof(string), false, "QueryPos_DeviceCategory") { UseContains = true });
            this.devicesListProperties.Add((() => "Manufacturer"), new Property(typeof(string), false, "QueryPos_Manufacturer") { UseContains = true });
            this.devicesListProperties.Add((() => "ConnectionState"), new Property(typeof(ConnectionState), false, "QueryPos_ConnectionState") { UseContains = true });   
        }

        #endregion

        #region Initialization helpers

        /// <summary>
        /// No join is added here, so this builder ignores whatever alias is requested.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {}

        /// <summary>
        /// Maps a requested name to its projection, and any name without a case returns null. Case
        /// labels must match the registered names exactly; for example, "ConnectionState" reaches
        /// GetStateProjection, which reads the State member.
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
                    projection = GetPosProjection<T>();
                    break;

                case "LastConnectionDate":
                    projection = GetLastConnectionDateProjection <T>();
                    break;

                case "CheckHealthState":
                    projection = GetCheckHealthStateProjection <T>();
                    break;

                case "Manufacturer":
                    projection = GetManufacturerProjection <T>();
                    break;

                case "Model":
                    projection = GetModelProjection <T>();
                    break;

                case "DeviceCategory":
                    projection = GetDeviceCategoryProjection <T>();
                    break;

                case "Serial":
                    projection = GetSerialProjection <T>();
                    break;

                case "InstallationDate":
                    projection = GetInstallationDateProjection < T>();
                    break;

                case "Interface":
                    projection = GetInterfaceProjection <T>();
                    break;

                case "FirmwareRevision":
                    projection = GetFirmwareRevisionProjection <T>();
                    break;

                case "ConnectionState":
                    projection = GetStateProjection<T>();
                    break;

            }

            return projection;
        }

        /// <summary>
        /// Only Model, Manufacturer, DeviceCategory and ConnectionState produce a criterion, and
        /// every other name returns null. ConnectionState passes "State" instead of the requested
        /// name, because State is the member that GetStateProjection reads.
        /// </summary>
        protected override ICriterion GetFilter<T>(string property, object value)
        {
            ICriterion criterion = null;
            switch (property)
            {
                case "Model":
                    criterion = GetInventoryFilterCustom<T>(property, value, LikeCustomPosQuantity,CustomPosQuantity);
                    break;

                case "Manufacturer":
                    criterion = GetInventoryFilterCustom<T>(property, value, LikeCustomPosQuantity, CustomPosQuantity);
                    break;

                case "DeviceCategory":
                   criterion = GetInventoryFilterCustom<T>(property, value, LikeCustomPosQuantity, CustomPosQuantity);
                   break;

                case "ConnectionState":
                    criterion = GetInventoryFilterCustom<T>("State", value, LikeCustomPosQuantity, CustomPosQuantity);
                    break;

            }

            return criterion;
        }

       
        /// <summary>
        /// Pattern shared by every single-column helper below. When the query root is
        /// DevicePointOfServicePoco, the member is read through rootPoco; otherwise it is read
        /// through an alias named pos. The pos local is never dereferenced: NHibernate only takes
        /// its name from the expression tree, so the query must contain an alias with that name.
        /// </summary>
        private IProjection GetStateProjection<T>()
        {
            DevicePointOfServicePoco pos = null;
            if (typeof(T) == typeof(DevicePointOfServicePoco))
            {
                return Projections.Property<T>(x => this.rootPoco.State);
            }
            else
            {
                return Projections.Property<T>(x => pos.State);
            }
        }

        /// <summary>
        /// Returns the number of pos rows belonging to one inventory, as an int scalar subquery
        /// correlated on the inventory Id.
        /// </summary>
        private IProjection GetQuantityProjection<T>()
        {
            InventoryPoco inventory = null;
            IProjection[] param;

            // A query rooted at InventoryPoco takes the Id from rootPoco; any other root needs an
            // alias named inventory.
            if (typeof(T) == typeof(InventoryPoco))
            {
                param = new IProjection[]
                {
                    Projections.Property(() => this.rootPoco.Id)
                };
            }
            else
            {
                param = new IProjection[]
                {
                    Projections.Property(() => inventory.Id)
                };
            }

            // On MySQL the statement is inlined: string.Format(PosQuantity, "?1") gives "SELECT
            // count(*) FROM wp_device_pos pos WHERE pos.inventory_Id = ?1", wrapped in
            // parentheses, and ?1 takes the Id projection in param. Otherwise the same body is
            // passed to CreateSqlFunction under the name PosQuantity with an @InventoryId
            // parameter, and the string it returns is used instead. An inventory with no devices
            // counts 0.
            string function = DialectExtensions.IsMySqlDialect ? "(" + string.Format(PosQuantity, "?1") + ")" : CreateSqlFunction("PosQuantity", typeof(int), string.Format(PosQuantity, "@InventoryId"), new string[] { "@InventoryId varchar(max)" });

            // Turns the function text into an int projection whose single argument is the Id
            // projection chosen above.
            return CreateSqlFunction(function, typeof(int), param);
        }

        /// <summary>
        /// Expands "*" into every device column through the pos alias. Assigning Transformer
        /// changes the builder's state: once this projection is requested, results are shaped as
        /// DevicePointOfServicePoco from the column aliases. State is exposed under the alias
        /// ConnectionState, the name registered in InitializeProperties.
        /// </summary>
        private IProjection GetPosProjection<T>()
        {
            DevicePointOfServicePoco pos = null;
            Transformer = new Transformer<DevicePointOfServicePoco>();

            return Projections.ProjectionList()
                .Add(Projections.Property(() => pos.Model), "Model")
                .Add(Projections.Property(() => pos.Manufacturer), "Manufacturer")
                .Add(Projections.Property(() => pos.DeviceCategory), "DeviceCategory")
                .Add(Projections.Property(() => pos.Serial), "Serial")
                .Add(Projections.Property(() => pos.Interface), "Interface")
                .Add(Projections.Property(() => pos.FirmwareRevision), "FirmwareRevision")
                .Add(Projections.Property(() => pos.InstallationDate), "InstallationDate")
                .Add(Projections.Property(() => pos.CheckHealthState), "CheckHealthState")
                .Add(Projections.Property(() => pos.LastConnectionDate), "LastConnectionDate")
                .Add(Projections.Property(() => pos.State), "ConnectionState");
        }

        private IProjection GetFirmwareRevisionProjection<T>()
        {
            DevicePointOfServicePoco pos = null;
            if (typeof(T) == typeof(DevicePointOfServicePoco))
            {
                return Projections.Property<T>(x => this.rootPoco.FirmwareRevision);
            }
            else
            {
                return Projections.Property<T>(x => pos.FirmwareRevision);
            }
        }

        private IProjection GetInterfaceProjection<T>()
        {
            DevicePointOfServicePoco pos = null;
            if (typeof(T) == typeof(DevicePointOfServicePoco))
            {
                return Projections.Property<T>(x => this.rootPoco.Interface);
            }
            else
            {
                return Projections.Property<T>(x => pos.Interface);
            }
        }

        private IProjection GetInstallationDateProjection<T>()
        {
            DevicePointOfServicePoco pos = null;
            if (typeof(T) == typeof(DevicePointOfServicePoco))
            {
                return Projections.Property<T>(x => this.rootPoco.InstallationDate);
            }
            else
            {
                return Projections.Property<T>(x => pos.InstallationDate);
            }
        }

        private IProjection GetSerialProjection<T>()
        {
            DevicePointOfServicePoco pos = null;
            if (typeof(T) == typeof(DevicePointOfServicePoco))
            {
                return Projections.Property<T>(x => this.rootPoco.Serial);
            }
            else
            {
                return Projections.Property<T>(x => pos.Serial);
            }
        }

        private IProjection GetDeviceCategoryProjection<T>()
        {
            DevicePointOfServicePoco pos = null;
            if (typeof(T) == typeof(DevicePointOfServicePoco))
            {
                return Projections.Property<T>(x => this.rootPoco.DeviceCategory);
            }
            else
            {
                return Projections.Property<T>(x => pos.DeviceCategory);
            }
        }

        private IProjection GetModelProjection<T>()
        {
            DevicePointOfServicePoco pos = null;
            if (typeof(T) == typeof(DevicePointOfServicePoco))
            {
                return Projections.Property<T>(x => this.rootPoco.Model);
            }
            else
            {
                return Projections.Property<T>(x => pos.Model);
            }
        }

        private IProjection GetManufacturerProjection<T>()
        {
            DevicePointOfServicePoco pos = null;
            if (typeof(T) == typeof(DevicePointOfServicePoco))
            {
                return Projections.Property<T>(x => this.rootPoco.Manufacturer);
            }
            else
            {
                return Projections.Property<T>(x => pos.Manufacturer);
            }
        }

        /// <summary>
        /// GetProperty reaches this helper, but CheckHealthState has no entry in
        /// InitializeProperties, so only callers that pass the name directly get this column.
        /// </summary>
        private IProjection GetCheckHealthStateProjection<T>()
        {
            DevicePointOfServicePoco pos = null;
            if (typeof(T) == typeof(DevicePointOfServicePoco))
            {
                return Projections.Property<T>(x => this.rootPoco.CheckHealthState);
            }
            else
            {
                return Projections.Property<T>(x => pos.CheckHealthState);
            }
        }

        /// <summary>
        /// LastConnectionDate is registered with UseContains, but GetFilter has no case for it, so
        /// it can be projected while a filter on it yields a null criterion.
        /// </summary>
        private IProjection GetLastConnectionDateProjection<T>()
        {
            DevicePointOfServicePoco pos = null;
            if (typeof(T) == typeof(DevicePointOfServicePoco))
            {
               return Projections.Property<T>(x => this.rootPoco.LastConnectionDate);
            }
            else
            {
               return Projections.Property<T>(x => pos.LastConnectionDate);
            }
        }


        #endregion

    }
}
