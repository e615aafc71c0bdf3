/*
 * Prepares NHibernate QueryOver queries that report on inventory records and the hardware and
 * software data hanging off them. The class registers one named sub-builder per device group and
 * lists the inventory members, each with a mandatory flag and a header resource key. It also turns
 * alias names into left outer joins. AddJoinAlias receives an alias name and a forceJoin flag and
 * hands off to one private helper, which joins a single InventoryPoco member. Each helper chooses
 * its join path by whether the query root is InventoryPoco itself or another entity that reaches
 * the inventory through an alias named "inventory".
 */
using System;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.SqlCommand;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.ReportingEngine.Builders
{
    /// <summary>
    /// Specialises the generic builder for InventoryPoco as the root type. It fills the shared
    /// SubBuilders and devicesListProperties collections and answers join requests by alias name.
    /// </summary>
    public class QueryBuilderInventory : QueryBuilder<InventoryPoco>
    {
        #region constructor
        /// <summary>
        /// Passes the session straight to the base class. Every sub-builder created in
        /// InitializeSubBuilders reuses that same session through this.Session, so they all work
        /// against the one NHibernate session.
        /// </summary>
        public QueryBuilderInventory(ISession session)
            : base(session)
        {
        }
        #endregion

        #region methods
        /// <summary>
        /// Registers 19 sub-builders, keyed by the same names that AddJoinAlias switches on.
        /// Fifteen of them are flagged IsCollection; Bios, Computer, MotherBoard and
        /// OperatingSystem are not. The keys must stay unique: a second Add with an existing key
        /// throws if SubBuilders is a Dictionary.
        /// </summary>
        protected override void InitializeSubBuilders()
        {
            SubBuilders.Add("ApplicationsInstalled", new Inventory.QueryBuilderApplicationInstalled(this.Session) { IsCollection = true });
            SubBuilders.Add("Bios", new Inventory.QueryBuilderBios(this.Session));
            SubBuilders.Add("Cdroms", new Inventory.QueryBuilderCdrom(this.Session) { IsCollection = true });
            SubBuilders.Add("Computer", new Inventory.QueryBuilderComputer(this.Session));
            SubBuilders.Add("Connectors", new Inventory.QueryBuilderConnector(this.Session) { IsCollection = true });
            SubBuilders.Add("Controllers", new Inventory.QueryBuilderController(this.Session) { IsCollection = true });
            // "Storage" is a grouping key, not an InventoryPoco member. AddJoinAlias has no
            // "Storage" case, so a join request under this name adds nothing; the storage joins
            // happen only through the separate "Disks" and "Partitions" cases.
            SubBuilders.Add("Storage", new Inventory.QueryBuilderStorage(this.Session) { IsCollection = true });
            SubBuilders.Add("Keyboards", new Inventory.QueryBuilderKeyboard(this.Session) { IsCollection = true });
            SubBuilders.Add("Memories", new Inventory.QueryBuilderMemory(this.Session) { IsCollection = true });
            SubBuilders.Add("Monitors", new Inventory.QueryBuilderMonitor(this.Session) { IsCollection = true });
            SubBuilders.Add("MotherBoard", new Inventory.QueryBuilderMotherboard(this.Session));
            SubBuilders.Add("Networks", new Inventory.QueryBuilderNetwork(this.Session) { IsCollection = true });
            SubBuilders.Add("OperatingSystem", new Inventory.QueryBuilderOperatingSystem(this.Session));
            SubBuilders.Add("Pointings", new Inventory.QueryBuilderPointing(this.Session) { IsCollection = true });
            SubBuilders.Add("Printers", new Inventory.QueryBuilderPrinter(this.Session) { IsCollection = true });
            SubBuilders.Add("Processors", new Inventory.QueryBuilderProcessor(this.Session) { IsCollection = true });
            SubBuilders.Add("Sounds", new Inventory.QueryBuilderSound(this.Session) { IsCollection = true });
            SubBuilders.Add("Videos", new Inventory.QueryBuilderVideo(this.Session) { IsCollection = true });
            // Qfes and Services appear in InitializeProperties and in AddJoinAlias, but no
            // sub-builder is registered for them here.
            SubBuilders.Add("PointOfServices", new Inventory.QueryBuilderPointOfService(this.Session) { IsCollection = true });
        }

        /// <summary>
        /// Lists 21 inventory members in a fixed order. Each entry pairs a member with a Property
        /// that carries a mandatory flag and the resource key for its header text. Nine entries are
        /// marked obligatory: ApplicationsInstalled, Bios, Computer, Storage, Memories,
        /// MotherBoard, OperatingSystem, Processors and PointOfServices.
        /// </summary>
        protected override void InitializeProperties()
        {
            // The key is a lambda over rootPoco, not a value, so the member is never read here.
            // Only the expression that names the member is stored.
            devicesListProperties.Add(() => rootPoco.ApplicationsInstalled, new Property(isObligatory: true, resourcesKeyIfHeader: "QueryInventory_ApplicationsInstalled"));
            devicesListProperties.Add(() => rootPoco.Bios, new Property(isObligatory: true, resourcesKeyIfHeader: "QueryInventory_Bios"));
            devicesListProperties.Add(() => rootPoco.Cdroms, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Cdroms"));
            devicesListProperties.Add(() => rootPoco.Computer, new Property(isObligatory: true, resourcesKeyIfHeader: "QueryInventory_Computer"));
            devicesListProperties.Add(() => rootPoco.Connectors, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Connectors"));
            devicesListProperties.Add(() => rootPoco.Controllers, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Controllers"));
            // Unlike the other entries, this lambda returns the literal "Storage" instead of
            // reading a member, because InventoryPoco is not given a Storage member anywhere in
            // this class. The literal matches the "Storage" key registered in
            // InitializeSubBuilders.
            devicesListProperties.Add(() => "Storage", new Property(isObligatory: true, resourcesKeyIfHeader: "QueryInventory_Storage"));
            devicesListProperties.Add(() => rootPoco.Keyboards, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Keyboards"));
            devicesListProperties.Add(() => rootPoco.Memories, new Property(isObligatory: true, resourcesKeyIfHeader: "QueryInventory_Memories"));
            devicesListProperties.Add(() => rootPoco.Monitors, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Monitors"));
            devicesListProperties.Add(() => rootPoco.MotherBoard, new Property(isObligatory: true, resourcesKeyIfHeader: "QueryInventory_MotherBoard"));
            devicesListProperties.Add(() => rootPoco.Networks, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Networks"));
            devicesListProperties.Add(() => rootPoco.OperatingSystem, new Property(isObligatory: true, resourcesKeyIfHeader: "QueryInventory_OperatingSystem"));
            devicesListProperties.Add(() => rootPoco.Pointings, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Pointings"));
            devicesListProperties.Add(() => rootPoco.Printers, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Printers"));
            devicesListProperties.Add(() => rootPoco.Processors, new Property(isObligatory: true, resourcesKeyIfHeader: "QueryInventory_Processors"));
            // Qfes and Services have no sub-builder, but AddJoinAlias can still join them, through
            // its "Qfes" and "Services" cases.
            devicesListProperties.Add(() => rootPoco.Qfes, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Qfes"));
            devicesListProperties.Add(() => rootPoco.Services, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Services"));
            devicesListProperties.Add(() => rootPoco.Sounds, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Sounds"));
            devicesListProperties.Add(() => rootPoco.Videos, new Property(isObligatory: false, resourcesKeyIfHeader: "QueryInventory_Videos"));
            devicesListProperties.Add(() => rootPoco.PointOfServices, new Property(isObligatory: true, resourcesKeyIfHeader: "QueryInventory_PointOfServices"));
        }

        /// <summary>
        /// Resolves no projection for any property name or type: every call returns null. Any
        /// caller that asks this builder directly for a projection gets null back and must handle
        /// it.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            return null;
        }


        /// <summary>
        /// Adds at most one join to the query for the given alias name. An alias name not listed in
        /// the switch, "Storage" among them, leaves the query unchanged. Every join it adds is a
        /// left outer join, so an inventory with no matching child rows still appears, with null
        /// child columns.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
            // Five cases join only when forceJoin is true: ApplicationsInstalled, Disks, Memories,
            // Partitions and Processors. Every other listed alias joins whenever it is requested.
            switch (alias)
            {
                // Joining a collection yields one result row per child element. For example, an
                // inventory with 40 installed applications becomes 40 rows. Gating this case
                // behind forceJoin keeps such rows from appearing unless the caller sets the flag.
                case "ApplicationsInstalled":
                    if (forceJoin) AddJoinAliasApplicationsInstalled(query);
                    break;

                case "Bios":
                    AddJoinAliasBios(query);
                    break;

                case "Cdroms":
                    AddJoinAliasCdrom(query);
                    break;

                case "Computer":
                    AddJoinAliasComputer(query);
                    break;

                case "Connectors":
                    AddJoinAliasConnector(query);
                    break;

                case "Controllers":
                    AddJoinAliasController(query);
                    break;

                // Disks and Partitions have no sub-builder key of their own. They are reached only
                // through these two cases, and only when forceJoin is set.
                case "Disks":
                    if (forceJoin) AddJoinAliasDisk(query);
                    break;

                case "Keyboards":
                    AddJoinAliasKeyboard(query);
                    break;

                case "Memories":
                    if (forceJoin) AddJoinAliasMemory(query);
                    break;

                case "Monitors":
                    AddJoinAliasMonitor(query);
                    break;

                case "MotherBoard":
                    AddJoinAliasMotherboard(query);
                    break;

                case "Networks":
                    AddJoinAliasNetwork(query);
                    break;

                case "OperatingSystem":
                    AddJoinAliasOperatingSystem(query);
                    break;

                case "Partitions":
                    if (forceJoin) AddJoinAliasPartition(query);
                    break;

                case "Pointings":
                    AddJoinAliasPointing(query);
                    break;

                case "Printers":
                    AddJoinAliasPrinter(query);
                    break;

                // Processors is a collection, so when forceJoin is true, an inventory with 2
                // processors returns 2 rows per inventory.
                case "Processors":
                    if (forceJoin) AddJoinAliasProcessor(query);
                    break;

                case "Qfes":
                    AddJoinAliasQfe(query);
                    break;

                case "Services":
                    AddJoinAliasService(query);
                    break;

                case "Sounds":
                    AddJoinAliasSound(query);
                    break;

                case "Videos":
                    AddJoinAliasVideo(query);
                    break;

                // The alias name "PointOfServices" maps to AddJoinAliasPos. This is the only case
                // where the helper's name does not follow the alias text.
                case "PointOfServices":
                    AddJoinAliasPos(query);
                    break;
            }
        }
        #endregion

        #region AddJoinAlias

        /// <summary>
        /// Every helper below follows this pattern. The local variables are always null; they
        /// appear only inside lambdas, which QueryOver reads as expressions, never runs. QueryOver
        /// uses a variable's name as the SQL alias, so renaming pos to something else renames the
        /// join alias that other criteria would need to refer to.
        /// </summary>
        private void AddJoinAliasPos<T>(IQueryOver<T, T> query)
        {
            // Never dereferenced at run time. Inside the lambda it only names the path
            // inventory.PointOfServices, which means the query must already declare an
            // InventoryPoco alias called "inventory".
            InventoryPoco inventory = null;
            DevicePointOfServicePoco pos = null;
            // When the query's root entity is InventoryPoco, the path starts from rootPoco.
            // Otherwise it starts from the "inventory" alias of a query rooted at another type.
            // The check compares exact types, so a subclass of InventoryPoco would take the second
            // branch.
            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.PointOfServices, () => pos, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.PointOfServices, () => pos, JoinType.LeftOuterJoin);
        }
        /// <summary>
        /// Called only when forceJoin is true. It joins the installed applications under the alias
        /// "applicationInstalled".
        /// </summary>
        private void AddJoinAliasApplicationsInstalled<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            ApplicationInstalledPoco applicationInstalled = null;

            // Both branches join the same member. They differ only in which expression supplies
            // the start of the path.
            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.ApplicationsInstalled, () => applicationInstalled, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.ApplicationsInstalled, () => applicationInstalled, JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Bios is joined whenever requested, regardless of forceJoin. Its sub-builder is one of
        /// the four registered without IsCollection.
        /// </summary>
        private void AddJoinAliasBios<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            BiosPoco bios = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Bios, () => bios, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Bios, () => bios, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasCdrom<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            DriveCdromPoco cdrom = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Cdroms, () => cdrom, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Cdroms, () => cdrom, JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Joins the single Computer member. Because the join is a left outer join, an inventory
        /// without a computer row still returns its columns.
        /// </summary>
        private void AddJoinAliasComputer<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            ComputerPoco computer = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Computer, () => computer, JoinType.LeftOuterJoin);

            else
                query.JoinAlias(() => inventory.Computer, () => computer, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasConnector<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            PortConnectorPoco connector = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Connectors, () => connector, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Connectors, () => connector, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasController<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            CardControllerPoco controller = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Controllers, () => controller, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Controllers, () => controller, JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Called only for the "Disks" alias with forceJoin set. The Disks member is not listed in
        /// InitializeProperties.
        /// </summary>
        private void AddJoinAliasDisk<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            DriveDiskPoco disk = null;

            // The join alias comes from the variable name, so disk columns are addressed as
            // "disk".
            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Disks, () => disk, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Disks, () => disk, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasKeyboard<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            DeviceKeyboardPoco keyboard = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Keyboards, () => keyboard, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Keyboards, () => keyboard, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasMemory<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            CardMemoryPoco memory = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Memories, () => memory, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Memories, () => memory, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasMonitor<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            DeviceMonitorPoco monitor = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Monitors, () => monitor, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Monitors, () => monitor, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasMotherboard<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            MotherboardPoco motherboard = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.MotherBoard, () => motherboard, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.MotherBoard, () => motherboard, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasNetwork<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            NetworkPoco network = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Networks, () => network, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Networks, () => network, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasOperatingSystem<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            OperatingSystemPoco operatingSystem = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.OperatingSystem, () => operatingSystem, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.OperatingSystem, () => operatingSystem, JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Like Disks, Partitions is reached only through AddJoinAlias with forceJoin true, and is
        /// not among the listed properties.
        /// </summary>
        private void AddJoinAliasPartition<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            DrivePartitionPoco partition = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Partitions, () => partition, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Partitions, () => partition, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasPointing<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            DevicePointingPoco pointing = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Pointings, () => pointing, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Pointings, () => pointing, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasPrinter<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            DevicePrinterPoco printer = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Printers, () => printer, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Printers, () => printer, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasProcessor<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            ProcessorPoco processor = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Processors, () => processor, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Processors, () => processor, JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Joins the Qfes member under the alias "qfe". This is one of the two listed members that
        /// can be joined but have no sub-builder.
        /// </summary>
        private void AddJoinAliasQfe<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            QfePoco qfe = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Qfes, () => qfe, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Qfes, () => qfe, JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Joins the Services member under the alias "service". No sub-builder is registered for
        /// this member either, so only this join exposes it.
        /// </summary>
        private void AddJoinAliasService<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            ServicePoco service = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Services, () => service, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Services, () => service, JoinType.LeftOuterJoin);
        }

        private void AddJoinAliasSound<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            CardSoundPoco sound = null;

            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Sounds, () => sound, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Sounds, () => sound, JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// The last helper joins the Videos collection under the alias "video". An inventory with
        /// two video cards gives two rows after this join.
        /// </summary>
        private void AddJoinAliasVideo<T>(IQueryOver<T, T> query)
        {
            InventoryPoco inventory = null;
            CardVideoPoco video = null;

            // Same root-type test as every other helper. Both branches end in the same left outer
            // join, under the same alias "video".
            if (typeof(T) == typeof(InventoryPoco))
                query.JoinAlias(() => this.rootPoco.Videos, () => video, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => inventory.Videos, () => video, JoinType.LeftOuterJoin);
        }
        #endregion
    }
}
