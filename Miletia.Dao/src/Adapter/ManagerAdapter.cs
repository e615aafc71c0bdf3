/*
 * Maps between stored entities and transport models by reflection, dispatching on runtime argument
 * types. Load looks up a non-public LoadEntity(entityType, dtoType) on the runtime subclass and
 * invokes it. The Extract variants do the same for ExtractModel(entityType, ref modelType).
 * Extract(AgentPoco) builds a summary row directly, querying the last pulse through the DaoFactory
 * within the shared DaoTransaction. LoadInventory<T> brings a stored list in line with freshly
 * reported items by value equality. The command-response LoadEntity overload fills dates and
 * results, then a chain of static helpers picks a response state from the agent's write filter
 * state and type and the command kind, with later helpers able to overwrite earlier choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Inventory;
using Miletia.Manager.Common.Models;
using OperatingSystem = Miletia.Manager.Common.Inventory.OperatingSystem;

namespace Miletia.Dao.Adapter
{
    /// <summary>
    /// Abstract class to access Manager database
    /// </summary>
    public abstract class ManagerAdapter : IManagerAdapter
    {
        /// <summary>
        /// Name of logger dedicated for inventoryPoco
        /// </summary>
        public const string INVENTORY_LOGGER = "Inventory";

        /// <summary>
        /// Logger
        /// </summary>
        protected readonly ILogger _logger;

        #region Properties

        /// <summary>
        /// Gets or sets the minimal version.
        /// </summary>
        /// <value>The minimal version.</value>
        public Version MinVersion { get; protected set; }

        /// <summary>
        /// Gets the parser.
        /// </summary>
        /// <value>The parser.</value>
        public virtual IWrapParser Parser { get; protected set; }

        /// <summary>
        /// Gets the transaction.
        /// </summary>
        /// <value>The transaction.</value>
        protected DaoTransaction Transaction { get; private set; }

        /// <summary>
        /// Gets the factory.
        /// </summary>
        /// <value>The factory.</value>
        protected DaoFactory Factory { get; private set; }

        #endregion

        #region Constructors Methods

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="transaction">transaction</param>
        protected ManagerAdapter(DaoTransaction transaction)
        {
            // The logger is taken under the INVENTORY_LOGGER name rather than a per-class name, so
            // WrapParser instances that use the same name log to the same place.
            _logger = Logger.GetLogger(this, INVENTORY_LOGGER);
            // Transaction and Factory are used together by Extract(AgentPoco), which opens a
            // last-pulse DAO on this transaction for every agent it converts.
            Transaction = transaction;
            Factory = new DaoFactory();
        }

        #endregion

        #region Load

        /// <summary>
        /// Load inventory.
        /// </summary>
        /// <param name="agent">Agent.</param>
        /// <param name="inventory">Inventory.</param>
        /// <returns>
        /// True if load is OK. False otherwise.
        /// </returns>
        public abstract bool LoadInventory(AgentPoco agent, InventoryPoco inventory);

        /// <summary>
        /// Load entity.
        /// </summary>
        /// <typeparam name="T">Dto</typeparam>
        /// <param name="poco">Entity</param>
        /// <param name="dto">Dto</param>
        /// <returns>
        /// True if no error. False otherwise.
        /// </returns>
        public bool Load<T>(Miletia.Manager.Common.Domain.Common.Entity poco, T dto) where T : class
        {
            // A null entity or DTO returns false before any reflection, the same signal a caller
            // gets when no handler exists or a handler fails.
            if (poco == null || dto == null)
            {
                return false;
            }

            // GetType() gives the runtime subclass, so LoadEntity overloads declared in derived
            // adapters are found, not only the one declared here.
            Type typeAdapter = GetType();
            Type typePoco = poco.GetType();
            Type typeDto = dto.GetType();

            // Every failure inside is logged and turned into false: no matching overload, a
            // handler that throws (Invoke wraps it in TargetInvocationException), or a return
            // value that is not a bool and fails the cast.
            try
            {
                // Get method LoadEntity(EntityType, DtoType). The private protected method may be the default method
                // Example : 'LoadEntity(AgentPoco, AgentInfo)'
                MethodInfo method =
                    typeAdapter.GetMethod(
                        "LoadEntity", 
                        BindingFlags.Instance | BindingFlags.NonPublic, 
                        null, 
                        new[] { typePoco, typeDto }, 
                        null);

                // Check is a method exists to parse inventory model
                if (method == null)
                {
                    // Thrown inside the try, so it never reaches the caller; the catch below logs
                    // it and returns false.
                    throw new CustomException("No method found to load entity " + typePoco.Name + " from " + typeDto.Name);
                }

                string methodFound = method.Name + "(" + typePoco.Name + "," + typeDto.Name + ")";
                _logger.Debug("Method found to load entity " + typeDto.Name + ": " + methodFound);

                // If the entity is not filled enough the method should return false to change the state of the entity
                object result = method.Invoke(this, new object[] { poco, dto });

                // Invoke returns null for a void handler; that is still treated as success, only
                // with a warning.
                if (result == null)
                {
                    _logger.Warn("The method " + methodFound + " should return boolean ! Do this for full functionalities !");
                }

                // Worked cases: a handler returning false gives false, one returning true gives
                // true, and a void handler gives null and therefore true.
                return (result == null || (bool)result);
            }
            catch (Exception exception)
            {
                _logger.Error("Unable to load entity: " + typePoco.Name, exception);
                return false;
            }
        }

        #endregion

        #region Extract

        /// <summary>
        /// Extracts DTO.
        /// </summary>
        /// <typeparam name="U">Type of source object.</typeparam>
        /// <typeparam name="T">Type of result object.</typeparam>
        /// <param name="poco">Entity.</param>
        /// <returns>
        /// DTO extracted.
        /// </returns>
        public T Extract<U, T>(U poco) where U : IEntity where T : class, IModelCommand
        {
            // A T instance is created only so its runtime type can be turned into a by-ref type
            // for the ExtractModel(entity, ref T) lookup; T needs a public parameterless
            // constructor or Activator throws, uncaught here.
            var result = Activator.CreateInstance(typeof(T)) as T;

            object invoke = null;

            if (result != null)
            {
                MethodInfo method =
                    GetType().GetMethod(
                        "ExtractModel",
                        BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        new[] { poco.GetType(), result.GetType().MakeByRefType() },
                        null);

                // The created instance is dropped here, so the handler receives null in the ref
                // slot; whatever the handler assigns to that ref is read back from parameters[1].
                result = null;
                var parameters = new object[] { poco, result };

                if (method != null)
                {
                    invoke = method.Invoke(this, parameters);
                    result = parameters[1] as T;
                }

                // Only an explicit false discards the model. With no handler, result stays null
                // from above; a void handler keeps whatever was assigned through the ref.
                if (invoke != null && !(bool) invoke)
                {
                    result = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Extract DTO.
        /// </summary>
        /// <typeparam name="T">Type of source object.</typeparam>
        /// <param name="poco">Entity.</param>
        /// <returns>
        /// DTO extracted.
        /// </returns>
        public T Extract<T>(IEntity poco) where T : class
        {
            // A null entity returns null without creating an instance or looking up a handler.
            T result = null;

            if (poco != null)
            {
                // Unlike Extract<U,T>, this instance is handed to the handler in the ref slot, so
                // the handler may fill it in place or replace it.
                result = Activator.CreateInstance(typeof(T)) as T;
            }

            object invoke = null;

            if (poco != null && result != null)
            {
                MethodInfo method =
                    GetType().GetMethod(
                        "ExtractModel",
                        BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        new[] { poco.GetType(), result.GetType().MakeByRefType() },
                        null);

                // The ref argument written by the handler is read back from this array, so
                // both in-place changes and a replaced instance reach the caller.
                var parameters = new object[] { poco, result };

                if (method != null)
                {
                    invoke = method.Invoke(this, parameters);
                    result = parameters[1] as T;
                }

                // Stricter than Extract<U,T>: a missing handler or a void one both yield null;
                // only an explicit true keeps the model.
                if (invoke == null || !(bool) invoke)
                {
                    result = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Extract list od DTO.
        /// </summary>
        /// <param name="poco">Entity.</param>
        /// <returns>
        /// List of DTO.
        /// </returns>
        public IModelList<T> ExtractList<U, T>(IList<U> poco) where U : IEntity where T : IModelCommand
        {
            // This list is passed to the handler in the ref slot, and this same instance is what
            // the method returns when the handler reports true.
            IModelList<T> result = new ModelList<T>();

            object invoke = null;

            // The first lookup type is the concrete collection type of the argument, for example a
            // List of a particular entity type, so the handler's first parameter must be declared
            // for that collection type.
            MethodInfo method =
                GetType().GetMethod(
                    "ExtractModel",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    new[] { poco.GetType(), result.GetType().MakeByRefType() },
                    null);

            if (method != null)
            {
                invoke = method.Invoke(this, new object[] { poco, result });
            }

            // A missing handler or any result other than true returns null rather than an empty
            // list.
            if (invoke == null || !(bool) invoke)
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Extract DTO.
        /// </summary>
        /// <param name="poco">Entity.</param>
        /// <returns>
        /// DTO extracted.
        /// </returns>
        public object Extract(IEntity poco)
        {
            object result = null;

            // Type checks run top to bottom and the first match decides. CommandPoco needs no
            // handler because its stored BinaryCommand is returned as is. An entity of any
            // unlisted type, or null, gives null.
            if (poco is AgentPoco)
            {
                result = Extract<AgentInfo>(poco);
            }
            else if (poco is TaskPoco)
            {
                result = Extract<Miletia.Common.Command.Task>(poco);
            }
            else if (poco is CommandPoco)
            {
                result = ((CommandPoco) poco).BinaryCommand;
            }
            else if (poco is InventoryPoco)
            {
                result = Extract<Miletia.Manager.Common.Inventory.Inventory>(poco);
            }
            else if (poco is ApplicationInstalledPoco)
            {
                result = Extract<ApplicationInstalled>(poco);
            }
            else if (poco is ApplicationRunningPoco)
            {
                result = Extract<ApplicationRunning>(poco);
            }
            else if (poco is QfePoco)
            {
                result = Extract<Qfe>(poco);
            }
            else if (poco is ServicePoco)
            {
                result = Extract<Service>(poco);
            }
            else if (poco is BiosPoco)
            {
                result = Extract<Bios>(poco);
            }
            else if (poco is CardControllerPoco)
            {
                result = Extract<CardController>(poco);
            }
            else if (poco is CardMemoryPoco)
            {
                result = Extract<CardMemory>(poco);
            }
            else if (poco is CardSoundPoco)
            {
                result = Extract<CardSound>(poco);
            }
            else if (poco is CardVideoPoco)
            {
                result = Extract<CardVideo>(poco);
            }
            else if (poco is ComputerPoco)
            {
                result = Extract<Miletia.Manager.Common.Inventory.Computer>(poco);
            }
            else if (poco is DeviceKeyboardPoco)
            {
                result = Extract<DeviceKeyboard>(poco);
            }
            else if (poco is DeviceMonitorPoco)
            {
                result = Extract<DeviceMonitor>(poco);
            }
            else if (poco is DevicePointingPoco)
            {
                result = Extract<DevicePointing>(poco);
            }
            else if (poco is DevicePrinterPoco)
            {
                result = Extract<DevicePrinter>(poco);
            }
            else if (poco is DriveCdromPoco)
            {
                result = Extract<DriveCdrom>(poco);
            }
            else if (poco is DriveDiskPoco)
            {
                result = Extract<DriveDisk>(poco);
            }
            else if (poco is DrivePartitionPoco)
            {
                result = Extract<DrivePartition>(poco);
            }
            else if (poco is MotherboardPoco)
            {
                result = Extract<Motherboard>(poco);
            }
            else if (poco is OperatingSystemPoco)
            {
                result = Extract<OperatingSystem>(poco);
            }
            else if (poco is PortConnectorPoco)
            {
                result = Extract<PortConnector>(poco);
            }
            else if (poco is ProcessorPoco)
            {
                result = Extract<Processor>(poco);
            }
            else if (poco is DevicePointOfServicePoco)
            {
                result = Extract<PosPeripheral>(poco);
            }

            return result;
        }

        /// <summary>
        /// Extract agents.
        /// </summary>
        /// <param name="agentPoco">Entities.</param>
        /// <returns>
        /// Agents extracted.
        /// </returns>
        public IList<AgentInfoLight> Extract(IList<AgentPoco> agentPoco)
        {
            // A null list throws here. Each agent goes through Extract(AgentPoco), so a list of n
            // agents makes n last-pulse queries.
            IList<AgentInfoLight> result = new List<AgentInfoLight>(agentPoco.Count);

            foreach (var item in agentPoco)
            {
                result.Add(Extract(item));
            }

            return result;
        }

        /// <summary>
        /// Extract agent.
        /// </summary>
        /// <param name="poco">Entity.</param>
        /// <returns>
        /// Agent extracted.
        /// </returns>
        public AgentInfoLight Extract(AgentPoco poco)
        {
            var agentInfoLight = new AgentInfoLight();

            // Returns null when no pulse is stored for this agent, which leaves IsOnline and
            // LastCheckIn at their defaults below.
            var lastPulse = Factory.CreateDaoLastPulse(Transaction).Get(poco.Id);

            agentInfoLight.Id = poco.Id;
            agentInfoLight.AgentIdentifier = poco.AgentIdentifier;
            agentInfoLight.WriteFilterEnabled = poco.WriteFilterState;
            agentInfoLight.MachineName = poco.MachineName;
            if (lastPulse != null)
            {
                agentInfoLight.IsOnline = lastPulse.IsOnline;
                agentInfoLight.LastCheckIn = lastPulse.LastPulse;
            }

            agentInfoLight.EnrollementState = poco.EnrollementState;
            agentInfoLight.EnrollementDate = poco.EnrollementDate;
            agentInfoLight.CreateDate = poco.CreateDate;
            agentInfoLight.DaVersion = poco.DeviceAgentVersion;
            // Maintenance counts as enabled when the agent is in persistance now or has it
            // scheduled; either flag alone is enough.
            agentInfoLight.MaintenanceEnabled = poco.IsInPersistance || poco.IsInPersistanceFuture;

            // While maintenance is enabled, WriteFilterType is not copied and stays at its default
            // value in the summary.
            if (!agentInfoLight.MaintenanceEnabled)
            {
                agentInfoLight.WriteFilterType = poco.WriteFilterType;
            }

            agentInfoLight.IsLocalServer = poco.IsLocalServer;
            agentInfoLight.WriteFiltersAvailable = poco.WriteFiltersAvailable;
            agentInfoLight.InventoryEnabled = poco.InventoryEnabled;
            agentInfoLight.License = poco.Licence;
            agentInfoLight.OperatingSystemType = poco.OperatingSystemType;

            // OS name, OS type and product are only filled when Inventory and the matching
            // sub-object exist; each missing level leaves those fields unset.
            if (poco.Inventory != null)
            {
                if (poco.Inventory.OperatingSystem != null)
                {
                    agentInfoLight.OsName = poco.Inventory.OperatingSystem.OsName;
                    agentInfoLight.OsType = poco.Inventory.OperatingSystem.OsAndSp;
                }

                if (poco.Inventory.Computer != null)
                {
                    agentInfoLight.Product = poco.Inventory.Computer.Model;
                }
            }

            agentInfoLight.IpAddress = poco.IpAddress;
            agentInfoLight.MacAddress = poco.MacAddress;
            agentInfoLight.NetworkAddress = poco.NetworkAddress;

            // Networks must not be null here, because Count is read directly. Each network appends
            // its MAC, IP, netmask and network address plus an HTML line break to four aggregate
            // strings, so two networks give "mac1<br />mac2<br />". An empty MAC is replaced by a
            // fixed all-zero form so every network still adds a visible segment, and this write
            // changes the entity's own network item.
            if (poco.Networks.Count > 0)
            {
                foreach (var item in poco.Networks)
                {
                    if (string.IsNullOrEmpty(item.MacAddress))
                    {
                        item.MacAddress = "00:00:00:00:00:00";
                    }

                    agentInfoLight.MacAddresses = agentInfoLight.MacAddresses + item.MacAddress + "<br />";
                    agentInfoLight.IpAddresses = agentInfoLight.IpAddresses + item.IpAddress + "<br />";
                    agentInfoLight.Netmask = agentInfoLight.Netmask + item.Netmask + "<br />";
                    agentInfoLight.NetworkAddresses = agentInfoLight.NetworkAddresses + item.NetworkAddress + "<br />";
                }
            }
            else if (poco.Networks != null && poco.Networks.Count > 0)
            {
                agentInfoLight.MacAddresses = poco.Networks[0].MacAddress;
                agentInfoLight.IpAddresses = poco.Networks[0].IpAddress;
                agentInfoLight.NetworkAddress = poco.Networks[0].NetworkAddress;
            }

            return agentInfoLight;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Loads the inventory.
        /// </summary>
        /// <typeparam name="T">List Object</typeparam>
        /// <param name="currentData">The current data.</param>
        /// <param name="newData">The new data.</param>
        /// <param name="logger">ILogger</param>
        protected static void LoadInventory<T>(IList<T> currentData, IList<T> newData, ILogger logger = null) where T : Entity, IEquatable<T>
        {
            // A null currentData is replaced by a new local list, so in that case the additions
            // are not visible through the caller's reference. A null newData throws on the next
            // line.
            if (currentData == null)
            {
                currentData = new List<T>();
            }

            // Add new data
            var toAdd = newData.Where(x => x != null && !currentData.Contains(x)).ToList();

            // Remove old one
            var toRemove = currentData.Where(x => x != null && !newData.Contains(x)).ToList();

            // Membership uses Contains, which goes through IEquatable<T>.Equals, so items match by
            // value. With current {A,B} and new {B,C}: toRemove is {A} and toAdd is {C}. Null
            // entries on either side are ignored.
            var removeCount = toRemove.Count;
            var addCount = toAdd.Count;

            // When both lists already hold the same items, nothing changes and nothing is logged.
            if (removeCount == 0 && addCount == 0)
            {
                return;
            }

            int count;
            // Remove
            if (removeCount > 0)
            {
                foreach (T item in toRemove)
                {
                    currentData.Remove(item);
                }
            }

            // Taken after removals and before additions, so this is the number of kept items; in
            // the {A,B} to {B,C} case it is 1.
            count = currentData.Count;

            // Add
            if (addCount > 0)
            {
                foreach (T item in toAdd)
                {
                    currentData.Add(item);
                }
            }

            // The message is only built when debug logging is on, for example "X loaded in
            // inventory: 1 items added, 1 items kept, 1 items deleted."
            if (logger != null && logger.IsDebug)
            {
                // Inventory
                logger.Debug(string.Format("{0} loaded in inventory: {1} items added, {2} items kept, {3} items deleted.", typeof(T).Name, toAdd.Count, count, toRemove.Count));
            }
        }

        /// <summary>
        /// Determines whether the specified task is persistent can write.
        /// </summary>
        /// <param name="command">The task.</param>
        /// <returns>
        ///   <c>true</c> if the specified task is persistent can write; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsPersistentCanWrite(ICommand command)
        {
            // The property name IsPersistant is read from an expression tree rather than a string
            // literal. The method then checks whether the command's runtime type exposes a public
            // setter for it; GetSetMethod() without arguments ignores non-public setters.
            var memberExpression = (MemberExpression)((Expression<Func<bool>>)(() => command.IsPersistant)).Body;
            return command.GetType().GetProperty(memberExpression.Member.Name)?.GetSetMethod() != null;
        }

        /// <summary>
        /// Load entity.
        /// </summary>
        /// <param name="poco">Entity.</param>
        /// <param name="dto">Dto.</param>
        /// <returns>
        /// True if load is OK. False otherwise.
        /// </returns>
        protected virtual bool LoadEntity(CommandResponsePoco poco, CommandResponse dto)
        {
            // Any exception is logged and swallowed, and true is still returned, so a partial
            // update leaves whatever fields were set before the failure.
            try
            {
                // DateTime.MinValue is taken to mean no start was recorded; local current time is
                // used instead.
                if (poco.DateStart == DateTime.MinValue)
                {
                    poco.DateStart = DateTime.Now;
                }

                poco.DateStop = dto.Date;
                poco.NotificationResponse = dto.NotificationResponse;
                // ResponseValue is cleared on every load; the outcome is carried by Result and
                // ResponseState.
                poco.ResponseValue = null;

                // A response with no value becomes an error with a NoResult result, and the method
                // returns before SetResponseState runs.
                if (dto.ResponseValue == null)
                {
                    poco.ResponseState = ResponseState.CommandErrorResponse;
                    poco.Result = new CommandResponseResult(CommandResponseResultState.NoResult);
                    return true;
                }

                // If the response value equals the command's own model, Result is left null;
                // otherwise it comes from the response value's GetResult().
                poco.Result = Equals((dto.ResponseValue), poco.Command.BinaryCommand.Model) ? null : dto.ResponseValue.GetResult();

                // Set response state
                SetResponseState(poco, dto);
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
            }

            return true;
        }

        /// <summary>
        /// Sets the state of the response.
        /// </summary>
        /// <param name="poco">The poco.</param>
        /// <param name="dto">The dto.</param>
        private static void SetResponseState(CommandResponsePoco poco, CommandResponse dto)
        {
            // ModelWarning (subnet not found)
            if (dto.ResponseValue is IModelWarning)
            {
                // Returning here also skips SetResponseStateForSpecialCommands, so no later step
                // overrides a warning state.
                poco.ResponseState = ResponseState.CommandResponseWarning;
                return;
            }

            // Write Filter not supported
            if (!poco.TaskAssigned.Agent.WriteFilterState || (!IsPersistentCanWrite(poco.Command.BinaryCommand) && !poco.Command.BinaryCommand.IsPersistant))
            {
                // A non-reboot state is used when the agent's write filter is off, or when the
                // command's IsPersistant has no public setter and is false. With the filter on and
                // a settable IsPersistant, the reboot branch is taken even if IsPersistant is
                // false.
                poco.ResponseState = dto.ResponseValue is IModelError ? ResponseState.CommandErrorResponse : ResponseState.CommandResponse;
            }
            else // Write Filter supported
            {
                poco.ResponseState = dto.ResponseValue is IModelError ? ResponseState.CommandErrorResponseWithReboot : ResponseState.CommandResponseWithReboot;

                // The GUID text is upper-cased before the comparison, so its case does not matter.
                // For this one command, agents whose write filter type is FBWF or UWF get the
                // non-reboot states.
                if (poco.Command.BinaryCommand.CommandGuid.ToString().ToUpper() == "8ADFECE4-E870-46D4-91E4-68883AC1911E")
                {
                    if (poco.TaskAssigned.Agent.WriteFilterType == "FBWF" || poco.TaskAssigned.Agent.WriteFilterType == "UWF")
                    {
                        poco.ResponseState = dto.ResponseValue is IModelError ? ResponseState.CommandErrorResponse : ResponseState.CommandResponse;
                    }
                }
            }

            // Runs after both branches above and may overwrite the state they chose.
            SetResponseStateForSpecialCommands(poco, dto);            
        }

        /// <summary>
        /// Sets the state of the response for special commands.
        /// </summary>
        /// <param name="poco">The poco.</param>
        /// <param name="dto">The dto.</param>
        private static void SetResponseStateForSpecialCommands(CommandResponsePoco poco, CommandResponse dto)
        {
            // Agents already in persistance keep the state chosen by SetResponseState.
            if (poco.TaskAssigned.Agent.IsInPersistance)
            {
                return;
            }

            var command = poco.Command.BinaryCommand;

            // Only these four command types reach the write-filter override; every other command
            // keeps its current state.
            if (command is ConfigurationFtpUpdateCommand || command is AgentConfigurationCommand || command is ConfigurationTagInventoryCommand || command is Miletia.Common.Commands.ApplicationConfiguration.ConfigurationConnectionCommand)
            {
                SetResponseStateForWriteFilter(poco, dto);
            }
        }

        /// <summary>
        /// Sets the response state for write filter.
        /// </summary>
        /// <param name="poco">The poco.</param>
        /// <param name="dto">The dto.</param>
        private static void SetResponseStateForWriteFilter(CommandResponsePoco poco, CommandResponse dto)
        {
            // FBWF and UWF give non-reboot states and EWF gives reboot states. Any other value,
            // including null, matches no case and leaves the state unchanged.
            switch (poco.TaskAssigned.Agent.WriteFilterType)
            {
                case "FBWF":
                case "UWF":
                    poco.ResponseState = dto.ResponseValue is IModelError ? ResponseState.CommandErrorResponse : ResponseState.CommandResponse;
                    return;
                case "EWF":
                    poco.ResponseState = dto.ResponseValue is IModelError ? ResponseState.CommandErrorResponseWithReboot : ResponseState.CommandResponseWithReboot;
                    return;
            }
        }

        /// <summary>
        /// Extracts DTO.
        /// </summary>
        /// <param name="poco">Entity.</param>
        /// <param name="result">Result of method.</param>
        protected virtual void ExtractModel(CommandResponsePoco poco, ref CommandResponse result)
        {
            // A derived adapter must override this for command responses to be extracted. Reached
            // through Extract, the exception surfaces as a TargetInvocationException, because
            // those Extract methods do not catch.
            throw new NotImplementedException("Not used method");
        }

        #endregion
    }
}
