/*
 * Abstract base for the manager's MVC controllers. It wraps each request in a DAO transaction and
 * supplies shared helpers for commands, uploads, reporting and scope checks. OnActionExecuting
 * adds a Content-Security-Policy header carrying a fresh nonce, then lets the request through only
 * if the user is anonymous-allowed or the session cookie matches the id held by the session
 * manager. It then opens the transaction and either redirects to a password, 2FA or registration
 * page or runs PreprocessAction before the action. OnResultExecuted commits and closes the
 * transaction and maps AJAX error codes to account error routes, while OnException rolls back and
 * turns known exceptions into JSON. Per-user state lives in a DataSession kept in application
 * state, and reporting queries and quick exports sit in static dictionaries shared by every
 * instance.
 */
using Miletia.AccountEngine;
using Miletia.AndroidDevicesManagement;
using Miletia.Async;
using Miletia.Async.EventArgs;
using Miletia.BaseConfiguration;
using Miletia.Common;
using Miletia.Common.Actions;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Commands.Plugin;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Manager.Authentication;
using Miletia.Common.Manager.Token;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.Plugin;
using Miletia.Common.Utils;
using Miletia.Common.Web;
using Miletia.Controllers.Web.Common.Data;
using Miletia.Dao;
using Miletia.Dao.Exceptions;
using Miletia.Dao.Grids;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Utils;
using Miletia.LicenseEngine;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.PluginsEngine;
using Miletia.ManagerMqtt;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Builders;
using Miletia.ReportingEngine.Query;
using Miletia.SchedulingEngine;
using Newtonsoft.Json;
using NHibernate;
using SysIOPath = System.IO.Path;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using System.Web.SessionState;

namespace Miletia.Controllers.Web.Common
{

    /// <summary>
    /// ASP.NET session state is turned off for these controllers. Per-user data therefore lives in
    /// the DataSession stored in application state under a key built from the login, and in the
    /// static dictionaries further down.
    /// </summary>
    [SessionState(SessionStateBehavior.Disabled)]
    public abstract class WebController : Controller
    {
        #region Constants

        // The string format of a rdp connection url
        protected const string RDP_PROTOCOL = "rdp";
        // The string format of a ssh connection url
        protected const string SSH_PROTOCOL = "ssh";
        // The string format of a vnc connection url
        protected const string VNC_PROTOCOL = "vnc";
        // The string format of a teamviewer connection url
        protected const string TEAMVIEWER_PROTOCOL = "teamviewer8";

        // The controller name that handles android operations
        protected const string ANDROID_MANAGEMENT_CONTROLLER_NAME = "AndroidDevicesManagement";

        // The controller name that handles account operations
        protected const string ACCOUNT_CONTROLLER_NAME = "Account";

        // Rule to hide MS Store since it's not the right publisher
        protected const string FILTER_HIDE_MS_STORE_APPS = "{\"groupOp\":\"AND\",\"rules\":[{\"field\":\"Publisher\",\"op\":\"ne\",\"data\":\"Microsoft Store\"}]}";

        /// <summary>
        /// Folder name under the web root that GetRepositoryFileFolder maps to a physical path and
        /// creates on demand.
        /// </summary>
        public const string REPOSITORY_FILES = "RepositoryFiles";

        /// <summary>
        /// Folder name under the web root that GetDfmFileFolder maps to a physical path and creates
        /// on demand.
        /// </summary>
        public const string DFM_FILES = "dfm";


        /// <summary>
        /// Selects which plugin commands AddPluginCommand queues. Only the Inventory value produces
        /// any commands there.
        /// </summary>
        protected enum AttachPluginCommandType
        {
            Inventory,
            /// <summary>
            /// Alias with the same underlying value as Inventory, so passing Create also queues the
            /// inventory plugin commands.
            /// </summary>
            Create = Inventory,
        }


        #endregion

        #region fields

        /// <summary>
        /// Source of every DAO and transaction this class creates. It is set from the configuration
        /// in the constructor and can be swapped through SetDaoFactory.
        /// </summary>
        protected DaoFactory daoFactory;


        /// <summary>
        /// Created by InitializeDaoObjects on the request transaction. LoggedUser reads through it,
        /// so it stays null until ProcessActionExecuting has run InitializeTransaction.
        /// </summary>
        protected DaoUser _daoUser;

        /// <summary>
        /// Holds the current session id per user name. LoggedUser and CanProcessActionExecuting
        /// compare it with the session cookie so that a stale cookie is treated as logged out.
        /// </summary>
        private readonly SessionManager _sessionManager;


        /// <summary>
        /// Used by ProcessFileEngineHttpUpload to refresh automatic update settings once the
        /// upload's transaction has committed.
        /// </summary>
        protected readonly AsyncRequestEngine _asyncEngine;

        protected readonly ILogger _logger;
        /// <summary>
        /// When this is null or not running, requests to the Android management controller get a
        /// 404 and ExcludeAndroidAgents becomes true.
        /// </summary>
        protected readonly AndroidEngine _androidEngine;
        protected readonly MqttEngine _mqttEngine;
        protected readonly Scheduler _scheduler;
        /// <summary>
        /// Its DisplayLockUi result decides whether actions without AllowNotRegistered are
        /// redirected to the Registration route.
        /// </summary>
        protected readonly LicenseManager _licenseManager;

        /// <summary>
        /// Cached for the life of this controller instance, which covers one request. A null result
        /// is not cached, so a failed lookup is retried on the next read.
        /// </summary>
        private UserPoco _loggedUser;

        /// <summary>
        /// Resolved lazily from the first Accept-Language entry and then reused for every later
        /// formatting call in the request.
        /// </summary>
        private CultureInfo _browserCulture;


        /// <summary>
        /// Reference to the application-wide DataSession object of the logged user. It is cached
        /// here so that the application state is read once per request.
        /// </summary>
        private DataSession _dataSession;

        /// <summary>
        /// Raised by OnResultExecuted only after the transaction has been committed and its session
        /// closed, and only when a transaction exists.
        /// </summary>
        protected event EmptyHandler OnRequestFinalized;
        #endregion

        #region private properties

        /// <summary>
        /// Static, so it is shared by all controller instances and requests. It maps a user name to
        /// the last reporting query stored for that user, and this class only adds or replaces
        /// entries.
        /// </summary>
        private static IDictionary<string, ReportingPoco> _queries { get; set; } = new Dictionary<string, ReportingPoco>();

        #endregion

        #region public properties

        /// <summary>
        /// Gets or sets the DAO transaction.
        /// </summary>
        /// <value>The transaction.</value>
        protected DaoTransaction Transaction { get; private set; }

        /// <summary>
        /// Object for synchronize thread
        /// </summary>
        protected object lockVar = new object();

        #endregion

        #region constructor

        /// <summary>
        /// Throws ArgumentNullException on a null configuration before anything is assigned. The
        /// logger is built first, and each engine or manager reference is copied from the
        /// configuration as is.
        /// </summary>
        protected WebController(WebControllerConfiguration config, string loggerName = null)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            _logger = Logger.GetLogger(this, loggerName);

            daoFactory = config.DaoFactory;
            _sessionManager = config.SessionManager;
            _asyncEngine = config.AsyncRequestEngine;
            _androidEngine = config.AndroidEngine;
            _mqttEngine = config.MqttEngine;
            _scheduler = config.Scheduler;
            _licenseManager = config.LicenseManager;
        }

        /// <summary>
        /// Convenience constructor that uses the process-wide default configuration.
        /// </summary>
        protected WebController(string loggerName = null) : this(WebControllerConfiguration.Default, loggerName)
        {
        }

        #endregion

        /// <summary>
        /// Exact, case-sensitive lookup by user name. Returns null when nothing has been stored for
        /// that name.
        /// </summary>
        protected static ReportingPoco GetCurrentQuery(string username)
        {
            ReportingPoco query = null;
            if (_queries.ContainsKey(username))
            {
                query = _queries[username];
            }
            return query;
        }

        /// <summary>
        /// Keeps the query object in the static dictionary so it can outlive the current NHibernate
        /// session. If the session tracks it, the object is detached first so later flushes ignore
        /// it.
        /// </summary>
        protected void AddQueryToUserSession(ReportingPoco reportingPoco, string userName = "")
        {
            if (this.Transaction.Session.Contains(reportingPoco))
            {
                // The lazy Query property must be loaded before Evict, because once the object is
                // detached it can no longer be loaded through this session.
                NHibernateUtil.Initialize(reportingPoco.Query);
                this.Transaction.Evict(reportingPoco);
            }

            // A blank name falls back to the authenticated user's name. That is the same key
            // GetReportingQuery uses when it is called with an id of zero or less.
            userName = string.IsNullOrWhiteSpace(userName) ? User.Identity.Name : userName;
            if (_queries.ContainsKey(userName))
            {
                _queries[userName] = reportingPoco;
            }
            else
            {
                _queries.Add(userName, reportingPoco);
            }
        }

        /// <summary>
        /// A positive id loads the saved report from the database. Zero or a negative id returns
        /// the query last stored for the current user, or null if there is none.
        /// </summary>
        protected ReportingQuery GetReportingQuery(int queryId)
        {
            ReportingQuery query = null;
            if (queryId > 0)
            {
                // Load query from database
                ReportingPoco reporting = this.daoFactory.CreateDaoReporting(Transaction).Get(queryId);
                // Detaching the record means edits made to the returned query object are not
                // written back when the request transaction commits.
                this.Transaction.Evict(reporting);
                // Returns null when the record is missing or its Query is not a ReportingQuery.
                if (reporting != null && reporting.Query is ReportingQuery)
                {
                    query = reporting.Query as ReportingQuery;
                }
            }
            else
            {
                query = GetCurrentQuery(this.User.Identity.Name)?.Query as ReportingQuery;
            }

            return query;
        }

        /// <summary>
        /// Resolves a user only when the identity is authenticated and the session cookie value
        /// equals the session id the session manager holds for that name. In any other case it
        /// returns null. It depends on _daoUser, so it is usable only after InitializeTransaction.
        /// </summary>
        protected UserPoco LoggedUser
        {
            get
            {
                if (_loggedUser == null)
                {
                    IIdentity identity = User?.Identity;
                    if (identity != null && identity.IsAuthenticated)
                    {
                        var sessionCookie = this.HttpContext.GetSessionCookie();
                        if (null != sessionCookie && !string.IsNullOrWhiteSpace(sessionCookie.Value) && _sessionManager.GetSessionId(identity.Name) == sessionCookie.Value)
                        {
                            _loggedUser = _daoUser.GetByName(identity.Name);
                        }
                    }
                }
                return _loggedUser;
            }
        }

        /// <summary>
        /// Adds a group filter based on the user's profile. A profile other than superadmin filters
        /// on GetUserScope's groups, and includes unassigned items only when ldapGroup is false and
        /// the user has HasUnassigned. A missing profile filters on the lone id -1. A superadmin
        /// with ldapGroup filters on every AD group id. A superadmin without ldapGroup, or a null
        /// user, gets no filter at all.
        /// </summary>
        protected void LimitQueryToUserScope<TEntity>(QueryBuilder<TEntity> queryBuilder, UserPoco user, bool ldapGroup = false) where TEntity : Entity
        {
            if (user != null)
            {
                DaoGroupManual daoGroup = daoFactory.CreateDaoGroupManual(this.Transaction);
                if (user.Profile != null && user.Profile.Name != "superadmin")
                {
                    int[] groupIds = daoGroup.GetUserScope(user, ldapGroup);
                    queryBuilder.AddGroupsFilter<TEntity>(groupIds, !ldapGroup && user.HasUnassigned);
                }
                else if (user.Profile == null)
                {
                    queryBuilder.AddGroupsFilter<TEntity>(new int[] { -1 }, false);
                }
                else if (user.Profile.Name == "superadmin" && ldapGroup)
                {
                    // For super admin, return all groups
                    queryBuilder.AddGroupsFilter<TEntity>(daoGroup.GetAllAdGroup().Select(x => x.Id).ToArray(), false);
                }
            }
        }


        /// <summary>
        /// Replaces the factory and creates a new transaction without calling Begin on it. Because
        /// InitializeTransaction only creates and begins a transaction when none exists, it will
        /// keep this one as it is.
        /// </summary>
        [NonAction]
        public void SetDaoFactory(DaoFactory daoFactory)
        {
            this.daoFactory = daoFactory;
            this.Transaction = this.daoFactory.CreateDaoTransaction();
        }

        /// <summary>
        /// Defaults to the invariant culture. For example, "fr-FR" becomes "fr-fr" and yields the
        /// specific culture fr-FR, and "fr" also yields a specific French culture. A value the
        /// platform rejects, such as one with a ";q=" suffix, raises CultureNotFoundException. That
        /// exception derives from ArgumentException, so it is caught and the invariant culture is
        /// kept.
        /// </summary>
        public CultureInfo BrowserCulture
        {
            get
            {
                if (_browserCulture == null)
                {
                    _browserCulture = CultureInfo.InvariantCulture;

                    string[] userLanguages = this.Request.UserLanguages;
                    if (userLanguages != null && userLanguages.Length != 0)
                    {
                        try
                        {
                            string lower = userLanguages[0].ToLowerInvariant().Trim();
                            _browserCulture = CultureInfo.CreateSpecificCulture(lower);
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                }

                return _browserCulture;
            }
        }

        /// <summary>
        /// Returns null when no user is logged in. Otherwise it fetches the object stored under
        /// "DATA_" plus the login, or creates and stores one. All requests made with the same login
        /// therefore share one DataSession, the pending task included.
        /// </summary>
        protected DataSession DataSession
        {
            get
            {
                if (_dataSession == null && LoggedUser != null)
                {
                    string key = "DATA_" + LoggedUser.Login;
                    DataSession dataSession = this.Application.Application[key] as DataSession;

                    if (dataSession != null)
                    {
                        _dataSession = dataSession;
                    }
                    else
                    {
                        _dataSession = new DataSession();
                        this.Application.Application[key] = _dataSession;
                    }
                }
                return _dataSession;
            }
        }


        /// <summary>
        /// Takes the last 36 characters of the referrer URL, which is the length of a hyphenated
        /// GUID string. For example, a referrer ending in "/Details/" followed by a GUID yields
        /// that GUID.
        /// </summary>
        protected Guid AgentIdentifier
        {
            get
            {
                string urlReferrer = this.Request.UrlReferrer.OriginalString;
                return urlReferrer.Substring(urlReferrer.Length - 36, 36).ConvertToGuid();
            }
        }

        /// <summary>
        /// The running HttpApplication cast to the manager's application interface. It provides the
        /// download URL, command notification and per-user data storage.
        /// </summary>
        protected IApplicationWeb Application
        {
            get { return (IApplicationWeb)HttpContext.ApplicationInstance; }
        }

        protected ViewBagModel GetViewInformation()
        {
            ViewBagModel viewBagModel = new ViewBagModel();

            AssemblyName assemblyName = this.GetType().Assembly.GetName();
            viewBagModel.ManagerVersion = $"{assemblyName.Version.Major}.{assemblyName.Version.Minor}.{assemblyName.Version.Build}";
            viewBagModel.Copyright = $"2011-{DateTime.Today.Year} MileTia SAS";
            return viewBagModel;
        }

        /// <summary>
        /// Swaps the binary command of the pending-task entry whose Guid equals the command's
        /// WebGuid. If the task came from a template, it is flagged as changed even when no entry
        /// matches.
        /// </summary>
        protected void EditCommand(ICommand<IModelCommand> editedCommand)
        {
            if (editedCommand != null)
            {
                TaskPoco task = GetCurrentTaskWeb();
                if (task.TemplateSource != null)
                {
                    DataSession.TemplateChanged = true;
                }
                List<CommandPoco> commands = task.Commands as List<CommandPoco>;
                if (commands != null)
                {
                    foreach (CommandPoco command in commands)
                    {
                        if (command.Guid == editedCommand.WebGuid)
                        {
                            command.BinaryCommand = editedCommand;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches the pending task for the entry with this Guid. Returns null when there is no
        /// match or when Commands is not a List.
        /// </summary>
        protected ICommand<IModelCommand> GetCommand(Guid webguid)
        {
            ICommand<IModelCommand> command = null;
            List<CommandPoco> commands = GetCurrentTaskWeb().Commands as List<CommandPoco>;
            if (commands != null)
            {
                foreach (CommandPoco commandPoco in commands)
                {
                    if (commandPoco.Guid == webguid)
                    {
                        command = commandPoco.BinaryCommand;
                        break;
                    }
                }
            }
            return command;
        }

        /// <summary>
        /// A command takes one of two paths. In a single-agent view, unless addToQueueFromSingle is
        /// set, it is published at once as a one-day task to that agent. Otherwise it is appended
        /// to the pending task in the DataSession. Both paths end by notifying the application.
        /// </summary>
        protected void AddCommand(ICommand<IModelCommand> command, bool notify = true, bool addToQueueFromSingle = false)
        {
            if (command != null)
            {
                // Plugin commands with no plugin id take it from the calling plugin controller.
                // The name comes from the localization key of the agent name plus "CommandName",
                // or else from the generic plugin command text followed by the model name.
                if (command is PluginCommand)
                {
                    PluginCommand pluginCommand = command as PluginCommand;
                    if (pluginCommand.PluginID == Guid.Empty && this is IManagerPluginController)
                    {
                        IManagerPluginController controller = this as IManagerPluginController;
                        if (controller != null)
                        {
                            PluginPoco plugin = this.daoFactory.CreateDaoPlugin(this.Transaction).Get(controller.Plugin.PluginName);
                            if (plugin != null)
                            {
                                pluginCommand.PluginID = plugin.PluginIdentifier;
                            }
                        }
                    }
                    string paramKey = $"{pluginCommand.Model.PluginAgentName}CommandName";
                    if (Localization.Instance.Contains(paramKey))
                    {
                        command.CommandName = Localization.Instance[paramKey];
                    }
                    else
                    {
                        command.CommandName = $"{Localization.Instance["PluginCommand"]} {pluginCommand.Model.Name}";
                    }
                }

                Logger.GetLogger(this).Debug("Add command {0} to queue.", command.GetType().Name);
                // A fresh WebGuid is assigned so that GetCommand and EditCommand can later find
                // this entry. The CommandPoco Guid mirrors it.
                if (command.WebGuid == Guid.Empty)
                {
                    command.WebGuid = Guid.NewGuid();
                }

                CommandPoco newCommandPoco = new CommandPoco()
                {
                    BinaryCommand = command,
                    Guid = command.WebGuid,
                    CommandType = command.GetType().ToString()
                };
                // IsSingleView queries the database on each call, so each AddCommand call makes
                // that lookup.
                if (IsSingleView() && !addToQueueFromSingle)
                {
                    DaoAgent daoAgent = daoFactory.CreateDaoAgent(Transaction);
                    TaskPoco agentTask = new TaskPoco(newCommandPoco)
                    {
                        DateScheduled = Utils.GetPreciseDate(DateTime.UtcNow)
                    };
                    Guid agentIdentifier = GetCurrentAgentIdentifier();
                    AgentPoco agent = daoAgent.Get(agentIdentifier);
                    // The immediate task is scheduled for now and expires one day later.
                    agentTask.DateStop = agentTask.DateScheduled.AddDays(1);
                    // LoggedUser must be non-null here, because its id is recorded as the
                    // publisher of the task.
                    using (Publisher publisher = new Publisher(daoFactory, Transaction))
                    {
                        publisher.PublisherId = LoggedUser.Id;
                        publisher.PublisherType = PublisherType.User;
                        publisher.PublishTask(agentTask, agent);
                    }
                }
                else
                {
                    bool add = true;
                    // Maintenance start and end commands are only queued when
                    // CheckAddMaintenanceCommands accepts them. Rejected ones are not added, but
                    // the application is still notified.
                    if (command is StartPersistantModeCommand || command is EndPersistantModeCommand)
                    {
                        add = CheckAddMaintenanceCommands(command);
                    }
                    if (add)
                    {
                        TaskPoco task = GetCurrentTaskWeb();
                        task.Commands.Add(newCommandPoco);
                        bool attach = false;
                        // Rescans the whole pending task on each add. Any command directly after
                        // an FTP update command whose action is not Free gets marked as not
                        // linkable. For example, in [Ftp(non-Free), A, B] only A is marked. Flags
                        // set by earlier scans are never cleared here.
                        foreach (CommandPoco commandpoco in GetCurrentTaskWeb().Commands)
                        {
                            if (attach)
                            {
                                commandpoco.BinaryCommand.IsNotLinkable = true;
                                attach = false;
                            }
                            ConfigurationFtpUpdateCommand ftpCommand = commandpoco.BinaryCommand as ConfigurationFtpUpdateCommand;
                            if (ftpCommand != null)
                            {
                                if (ftpCommand.Model.Action != FtpUpdateAction.Free)
                                {
                                    attach = true;
                                }
                            }
                        }
                        if (task.TemplateSource != null)
                        {
                            DataSession.TemplateChanged = true;
                        }
                    }
                }
                // Runs for both the immediate and the queued path, passing through the notify
                // flag.
                Application.AddCommand(command, notify);
            }
        }

        /// <summary>
        /// Checks the arguments, then loads the agents by identifier. If none of them are found,
        /// the array overload throws.
        /// </summary>
        protected void PublishCommand(ICommand<IModelCommand> command, Guid[] agentIdentifiers, bool hidden = false)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            if (agentIdentifiers == null)
            {
                throw new ArgumentNullException("agentIdentifiers");
            }
            if (agentIdentifiers.Length == 0)
            {
                throw new ArgumentException("At least one agent identifier must be set to publish a command");
            }

            // Only agents returned by the DAO are published to. The count can therefore be lower
            // than the number of identifiers given.
            IList<AgentPoco> agents = daoFactory.CreateDaoAgent(Transaction).Get(agentIdentifiers);
            PublishCommand(command, agents.ToArray(), hidden);
        }

        /// <summary>
        /// Wraps the single agent in a one-element array for the array overload.
        /// </summary>
        protected void PublishCommand(ICommand<IModelCommand> command, AgentPoco agent, bool hidden = false)
        {
            PublishCommand(command, new[] { agent }, hidden);
        }

        /// <summary>
        /// Builds a one-command task scheduled now, stopping one day later, optionally hidden, and
        /// publishes it to all given agents under the logged user's id. An empty agent array is
        /// logged and rethrown as a plain Exception.
        /// </summary>
        protected void PublishCommand(ICommand<IModelCommand> command, AgentPoco[] agents, bool hidden = false)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            Type type = command.GetType();
            if (agents.Length == 0)
            {
                string msg = string.Format("Unable to publish the command « {0} » : no agents found from the list of given agent identifiers", type);
                Logger.GetLogger(this).Error(msg);
                throw new Exception(msg);
            }
            if (command.WebGuid == Guid.Empty)
            {
                command.WebGuid = Guid.NewGuid();
            }

            TaskPoco task = new TaskPoco()
            {
                DateScheduled = Utils.GetPreciseDate(DateTime.UtcNow),
                Hidden = hidden
            };
            task.DateStop = task.DateScheduled.AddDays(1);
            // The command links back to its task through Task, and the task lists the command, so
            // both sides of the relation are set before publishing.
            CommandPoco commandPoco = new CommandPoco()
            {
                BinaryCommand = command,
                Guid = command.WebGuid,
                CommandType = type.ToString(),
                Task = task
            };

            task.Commands.Add(commandPoco);

            using (Publisher publisher = new Publisher(daoFactory, Transaction))
            {
                publisher.PublisherId = LoggedUser.Id;
                publisher.PublisherType = PublisherType.User;
                publisher.PublishTask(task, agents);
            }
        }

        /// <summary>
        /// Check if a command StartPersistantMode or EndPersistantMode command can be added in current task
        /// </summary>
        /// <param name="command">The command to add inside the task</param>
        /// <returns>A boolean indication if the command must be added inside the task or not</returns>
        private bool CheckAddMaintenanceCommands(ICommand<IModelCommand> command)
        {
            bool maintenance = false;
            TaskPoco currentTask = GetCurrentTaskWeb();
            int startCount = currentTask.Commands.Count(p => p.BinaryCommand.CommandGuid == Guid.Parse(StartPersistantModeCommand.GUID));
            int endCount = currentTask.Commands.Count(p => p.BinaryCommand.CommandGuid == Guid.Parse(EndPersistantModeCommand.GUID));
            // A start command is accepted only if the task has none yet, and an end command only
            // while starts outnumber ends. Example: [] accepts Start. [Start] accepts End because
            // 1 > 0 and rejects a second Start. [Start, End] rejects both, so the task holds at
            // most one pair.
            if (startCount == 0 && command is StartPersistantModeCommand)
            {
                maintenance = true;
            }
            if (startCount > endCount && command is EndPersistantModeCommand)
            {
                maintenance = true;
            }

            return maintenance;
        }

        /// <summary>
        /// Creates an empty task the first time it is needed, with Commands as a List, which keeps
        /// the List casts in EditCommand and GetCommand valid. A logged user is required, because
        /// DataSession is null without one.
        /// </summary>
        protected TaskPoco GetCurrentTaskWeb()
        {
            DataSession currentData = DataSession;
            if (currentData.CurrentTaskWeb == null)
            {
                currentData.CurrentTaskWeb = new TaskPoco();
                currentData.CurrentTaskWeb.Commands = new List<CommandPoco>();
            }
            return currentData.CurrentTaskWeb;
        }

        /// <summary>
        /// Processing asynchronous injected files based on HttpContext.
        /// </summary>
        /// <param name="uploadModel"></param>
        protected void ProcessHttpUpload(IModelTransfer uploadModel)
        {
            Logger.GetLogger(this).Debug("Process upload is called.");

            // Every posted file is saved to the application's Temp folder under its bare file
            // name, with client directories stripped by FileInfo.Name, and an existing file of
            // that name is overwritten. With several files, the model ends up describing the last
            // one.
            HttpContextBase context = this.ControllerContext.HttpContext;
            foreach (string file in context.Request.Files.AllKeys)
            {

                HttpPostedFileBase postedFile = context.Request.Files[file];
                // The separator is used on both sides, so the mapped path is "/Temp/" on Unix-like
                // hosts and "\Temp\" on Windows.
                string path = context.Server.MapPath(string.Format("{0}Temp{0}", SysIOPath.DirectorySeparatorChar));
                DirectoryInfo dir = new DirectoryInfo(path);
                if (!dir.Exists)
                {
                    dir.Create();
                }
                if (postedFile != null)
                {
                    if (!string.IsNullOrEmpty(postedFile.FileName))
                    {
                        FileInfo fileInfo = new FileInfo(postedFile.FileName);
                        string savedFileName = SysIOPath.Combine(path, fileInfo.Name);
                        Logger.GetLogger(this).Debug("Upload file '{0}'", fileInfo.Name);
                        Logger.GetLogger(this).Debug("Save file to {0}", savedFileName);

                        postedFile.SaveAs(savedFileName);
                        uploadModel.Name = fileInfo.Name;
                        if (HttpContext.Request.UrlReferrer != null)
                        {
                            string serverUrl = HttpContext.Request.UrlReferrer.ToString();
                            Logger.GetLogger(this).Debug("serverUrl => " + serverUrl);
                            // The download URL is built from the referrer. A trailing slash is
                            // added if needed, and a trailing "Agent/" is dropped. Example: a
                            // referrer of host root plus "Agent" becomes root plus "Agent/", then
                            // the root alone, followed by DownloadUrl and the file name.
                            if (!serverUrl.EndsWith("/"))
                            {
                                serverUrl += "/";
                            }
                            if (serverUrl.EndsWith("Agent/"))
                            {
                                serverUrl = serverUrl.Replace("Agent/", "");
                            }
                            uploadModel.Path = string.Format("{0}{1}{2}", serverUrl, this.Application.DownloadUrl, uploadModel.Name);
                            Logger.GetLogger(this).Debug("New model file path is {0}", uploadModel.Path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the request has no files. Because SingleOrDefault is used, a request
        /// with more than one non-null posted file throws InvalidOperationException.
        /// </summary>
        protected HttpPostedFileBase GetHttpPostedFile()
        {
            var context = this.ControllerContext.HttpContext;
            if (context.Request.Files.Count <= 0)
            {
                return null;
            }
            return context.Request.Files.AllKeys.Select(x => context.Request.Files[x]).SingleOrDefault(x => x != null);
        }


        /// <summary>
        /// Good for dfm but not for reporting and exports. these are managed in Application.FileManager
        /// </summary>
        protected void ProcessHttpUpload(Guid idFile, bool agentFile = false)
        {
            Logger.GetLogger(this).Debug("Process upload is called.");

            // Each multipart file goes to either the agent custom-field path or the file-manager
            // path, depending on agentFile.
            HttpContextBase context = this.ControllerContext.HttpContext;
            int countFile = context.Request.Files.Count;
            if (countFile > 0)
            {
                foreach (string filename in context.Request.Files.AllKeys)
                {
                    HttpPostedFileBase postedFile = context.Request.Files[filename];
                    if (postedFile != null)
                    {
                        if (agentFile)
                        {
                            ProcessAgentHttpUpload(postedFile.InputStream, idFile);
                        }
                        else
                        {
                            ProcessHttpUpload(postedFile.InputStream, idFile);
                        }
                    }
                }
            }
            else
            {
                // Without multipart files, the raw request body is treated as the chunk and passed
                // to the file-manager overload.
                ProcessHttpUpload(context.Request.InputStream, idFile);
            }
        }

        protected void ProcessHttpUpload(HttpPostedFileBase file)
        {
            ProcessHttpUpload(file.InputStream, Guid.NewGuid());
        }

        /// <summary>
        /// Appends one chunk to a file announced earlier in the file manager. A null or empty
        /// stream, or an empty id, makes it return without doing anything. A missing record or a
        /// grant check other than 1 raises FileNotFoundException. A record already marked available
        /// raises HTTP 500.
        /// </summary>
        protected void ProcessHttpUpload(Stream file, Guid idFile)
        {
            Logger.GetLogger(this).Debug("Process upload is called.");
            if (file != null && file.Length > 0 && idFile != Guid.Empty)
            {
                DaoFileManager dao = daoFactory.CreateDaoFileManager(this.Transaction);
                FileManagerPoco fileManager = dao.Get(idFile);
                int requestManageRes = ManagerCommon.IsGranted(LoggedUser, fileManager, true);
                if (fileManager != null && requestManageRes == 1)
                {
                    // Available is set by ContinueHttpUpload once every announced byte has
                    // arrived, so any later chunk for the same id is refused.
                    if (fileManager.Available == false)
                    {
                        // Chunks are written to a file in the repository folder named after the
                        // record's GUID, so every chunk for that id is appended to the same file.
                        string path = SysIOPath.Combine(DaoFileBase<FileBasePoco, int>.GetRepositoryFileFolder(), idFile.ToString());
                        bool isComplete = ContinueHttpUpload(fileManager, file, path);
                        // A false result means more bytes arrived than TotalSize announced. The
                        // partial file was already deleted, and the record is removed here as
                        // well.
                        if (!isComplete)
                        {
                            dao.Delete(fileManager);
                        }
                        else
                        {
                            dao.SaveOrUpdate(fileManager);
                            if (fileManager.Available)
                            {
                                // GroupsGranted is loaded before the record is cloned for the
                                // trigger, so the clone carries real group data rather than an
                                // unloaded collection.
                                NHibernateUtil.Initialize(fileManager.GroupsGranted);
                                FileUploadedTriggerData trigger = new FileUploadedTriggerData
                                {
                                    File = (FileBasePoco)Utils.Clone(fileManager)
                                };
                                // Only a completed upload fires the file-uploaded trigger. The
                                // commands that matching automatic policies return are then
                                // published within the same transaction.
                                CommandPoco[] policyCommands = AutomaticPoliciesEngine.PerformTriggerData(this.Transaction, trigger);
                                if (policyCommands != null)
                                {
                                    Publisher.PublishPoliciesCommands(this.Transaction, policyCommands);
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new HttpException(500, "File already uploaded");
                    }
                }
                else
                {
                    throw new FileNotFoundException("This file doesn't exist in the system", idFile.ToString());
                }
            }
        }

        /// <summary>
        /// Same chunked protocol as the file-manager upload, but for custom-field files. The
        /// DaoContext created on the request transaction is disposed at the end of the method.
        /// </summary>
        protected void ProcessAgentHttpUpload(Stream file, Guid idFile)
        {
            Logger.GetLogger(this).Debug("Process upload is called.");
            if (file != null && file.Length > 0 && idFile != Guid.Empty)
            {
                using (var context = DaoContext.Create(this.daoFactory, this.Transaction))
                {
                    DaoCustomFieldFile dao = context.Create<DaoCustomFieldFile>();
                    CustomFieldFilePoco customFieldFile = dao.GetCustomFieldFile(idFile);
                    var daoGroup = context.Create<DaoGroupManual>();
                    // Access requires the logged user to be granted to every agent linked to the
                    // file, and a single refusal denies it. A file with no linked agents passes.
                    bool isAllow = true;
                    if (customFieldFile != null)
                    {
                        foreach (CustomFieldAgentPoco customFieldAgent in customFieldFile.CustomFieldsAgent)
                        {
                            isAllow &= ScopeUtils.IsGrantedToAgent(LoggedUser, customFieldAgent.Agent);
                        }
                    }
                    if (customFieldFile != null && isAllow)
                    {
                        if (customFieldFile.Available == false)
                        {
                            string path = SysIOPath.Combine(DaoFileBase<FileBasePoco, int>.GetRepositoryFileFolder(), customFieldFile.Guid.ToString());
                            bool isComplete = ContinueHttpUpload(customFieldFile, file, path);
                            if (!isComplete)
                            {
                                dao.Delete(customFieldFile);
                            }
                            else
                            {
                                dao.SaveOrUpdate(customFieldFile);
                            }
                        }
                        else
                        {
                            throw new HttpException(500, "File already uploaded");
                        }
                    }
                    else
                    {
                        throw new FileNotFoundException("This file doesn't exist in the system", idFile.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other upload methods, missing data raises ArgumentException here instead of
        /// being ignored. It returns true when an overflowing chunk caused the record to be
        /// deleted. Otherwise it returns whether a refresh of the auto-update settings was
        /// scheduled.
        /// </summary>
        protected bool ProcessFileEngineHttpUpload(Stream file, Guid guid, string filename, string fullPath, bool refreshAgentUpdatePage = false)
        {
            bool refreshAgentPage = false;
            Logger.GetLogger(this).Debug("Process upload is called.");
            if (file == null || file.Length == 0 || string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException("file arguments are not set");
            }

            using (var dao = DaoContext.Create(this.daoFactory, this.Transaction))
            {
                var daoFileEngine = dao.Create<DaoFileEngine>();
                var fileEngine = daoFileEngine.GetFromGuid(guid);
                if (fileEngine == null)
                {
                    throw new LocalizedException("No_File_Found_module");
                }
                if (fileEngine.Available)
                {
                    throw new HttpException(500, "File already uploaded");
                }
                var pathToCompleteFile = SysIOPath.Combine(fullPath, filename);

                // The chunk is appended to fullPath plus filename, not to the repository folder.
                var isComplete = ContinueHttpUpload(fileEngine, file, pathToCompleteFile);
                if (!isComplete)
                {
                    daoFileEngine.Delete(fileEngine);
                    return true;
                }

                // The refresh is attached to TransactionCommitted so that the async engine only
                // reloads settings after the now-available file has been committed.
                if (refreshAgentUpdatePage && fileEngine.Available)
                {
                    refreshAgentPage = true;
                    dao.Transaction.TransactionCommitted += () =>
                    {
                        _asyncEngine.RefreshAutoUpdateSettings(AutomaticUpdateType.All);
                    };
                }
                daoFileEngine.Update(fileEngine);
                return refreshAgentPage;
            }
        }

        /// <summary>
        /// Appends the whole stream to the target file in 1 KiB blocks, creating the file if it is
        /// missing. Example with a TotalSize of 3000: a 1024-byte chunk sets Size to 1024, and a
        /// later 1976-byte chunk brings it to 3000, which sets Available and a SHA-256 checksum. A
        /// chunk that pushes the file to 3100 deletes it and returns false.
        /// </summary>
        protected bool ContinueHttpUpload(FileBasePoco file, Stream stream, string fullPathFileOnServer)
        {
            using (FileStream outputStream = new FileStream(fullPathFileOnServer, FileMode.Append, FileAccess.Write))
            {
                byte[] buffer = new byte[1024];
                int bytes;
                while ((bytes = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outputStream.Write(buffer, 0, bytes);
                }
            }
            FileInfo fInfo = new FileInfo(fullPathFileOnServer);
            // Size only ever grows to the length on disk, so it counts what was actually written,
            // including data appended earlier.
            if (fInfo.Length > file.Size)
            {
                file.Size = fInfo.Length;
            }
            // Anything beyond the announced total is rejected and the whole file is deleted, not
            // just the extra bytes.
            if (file.Size > file.TotalSize)
            {
                Logger.GetLogger(this).Error($"Data injection detected for the file {file.Filename}, size expected {file.TotalSize}, size received {file.Size}. The file will be deleted immediatly");
                fInfo.Delete();
                return false;
            }
            if (file.TotalSize == file.Size)
            {
                file.Available = true;
                file.Checksum = Utils.GetThumbprint(fInfo, Miletia.Common.Utils.HashAlgorithmType.SHA256); 
            }
            return true;
        }

        /// <summary>
        ///     Gets all agent identifier registed in current agent list.
        /// </summary>
        /// <returns></returns>
        protected IList<Guid> GetCurrentAgentInfos()
        {
            IList<Guid> agentIdentifiers = null;
            DataSession dataSession = DataSession;
            if (dataSession != null)
            {
                DaoAgent daoAgent = daoFactory.CreateDaoAgent(Transaction);
                // Reconciles the selected agents with the database. Identifiers of enrolled,
                // non-removed agents are kept. Missing ones that still exist in some other state
                // are dropped. Any others are looked up as previous identifiers and replaced by
                // the current one, or dropped if none is found.
                IList<Guid> agentIdsInDatabase = daoAgent.GetAllAgentIdentifiersEnrolledNotRemoved(dataSession.SelectedAgents);
                IList<Guid> agentsIdsMissing = dataSession.SelectedAgents.Except(agentIdsInDatabase).ToList();
                // Example: the selection [A, B, C] returns only [A]. If B still exists, it is
                // removed. C is then resolved as a previous id, so it is either replaced by its
                // new identifier or simply removed.
                if (agentIdsInDatabase.Count != dataSession.SelectedAgents.Count)
                {
                    // current agents doesn't exist in agents database
                    // remove them from data session and get current correct agent associate to this one
                    foreach (Guid agentId in daoAgent.GetAllAgentidentifiers(agentsIdsMissing.ToArray()))
                    {
                        dataSession.RemoveSelectedAgent(agentId);
                        agentsIdsMissing.Remove(agentId);
                    }

                    foreach (Guid agentId in agentsIdsMissing)
                    {
                        Guid idAgent = daoAgent.GetCurrentAgentIdentifierFromPreviousID(agentId);
                        dataSession.RemoveSelectedAgent(agentId);
                        if (idAgent != Guid.Empty)
                        {
                            dataSession.AddSelectedAgent(idAgent);
                        }
                    }
                }
                // Returns the DataSession's own list, so callers see and affect the shared
                // selection. Returns null when no user is logged in.
                agentIdentifiers = dataSession.SelectedAgents;
            }
            return agentIdentifiers;
        }

        #region override methods
        /// <summary>
        /// A transaction is created and begun only when none exists yet. The DAO objects are
        /// rebuilt on it on every call.
        /// </summary>
        private void InitializeTransaction()
        {
            if (this.Transaction == null)
            {
                this.Transaction = daoFactory.CreateDaoTransaction();
                this.Transaction.Begin(false);
            }
            this.InitializeDaoObjects(this.Transaction);
        }

        /// <summary>
        /// Overrides that create more DAOs should still set _daoUser, because LoggedUser reads
        /// through it.
        /// </summary>
        protected virtual void InitializeDaoObjects(DaoTransaction daoTransaction)
        {
            _daoUser = daoFactory.CreateDaoUser(this.Transaction);
        }

        /// <summary>
        /// Delegates to the shared web helper, which works on the given HTTP context.
        /// </summary>
        protected void ForceLogout(HttpContextBase httpContext)
        {
            WebUtils.ForceLogout(httpContext);
        }

        /// <summary>
        /// Hook that runs with the transaction open, after the authentication, password, 2FA and
        /// registration checks. The base version returns null, which lets the action run.
        /// </summary>
        protected virtual ActionResult PreprocessAction(DaoTransaction daoTransaction)
        {
            return null;
        }

        /// <summary>
        /// Returns false when the action must not run, in which case context.Result has usually
        /// been set. An unauthenticated caller passes only if the action is allowed by
        /// IsAnonymousAllowedAction or carries AllowAnonymous. An authenticated caller whose cookie
        /// differs from the stored session id is logged out.
        /// </summary>
        private bool CanProcessActionExecuting(ActionExecutingContext context, string controller, string action)
        {
            bool forceLogout = false;
            // The Android management controller answers 404 when its engine is missing or stopped,
            // before any authentication check.
            if (controller == ANDROID_MANAGEMENT_CONTROLLER_NAME)
            {
                if (_androidEngine == null || !_androidEngine.IsRunning)
                {
                    context.Result = new HttpNotFoundResult();
                    return false;
                }
            }
            IIdentity identity = context.HttpContext.User.Identity;
            if (!identity.IsAuthenticated)
            {
                object[] attributeList = context.ActionDescriptor?.GetCustomAttributes(true);
                forceLogout = (action == null || !IsAnonymousAllowedAction(context.ActionDescriptor)) && 
                              (attributeList == null || !attributeList.Any(x => x is AllowAnonymousAttribute));
            }
            else
            {
                string workingCookie = _sessionManager.GetSessionId(identity.Name);
                var cookie = context.HttpContext.GetSessionCookie();
                // A missing cookie also fails, because the comparison with a null value is false.
                if (string.IsNullOrWhiteSpace(workingCookie) || !workingCookie.Equals(cookie?.Value))
                {
                    this.ForceLogout(context.HttpContext);
                    forceLogout = true;
                }
            }
            if (!forceLogout)
            {
                return true;
            }
            if (WebUtils.IsAjaxRequest(context.HttpContext))
            {
                context.Result = new JsonNetResult(HttpStatusCode.Unauthorized);
                return false;
            }
            // Account/Login is let through even for a forced logout, since a redirect to the login
            // URL would otherwise send the login page back to itself.
            if (controller == ACCOUNT_CONTROLLER_NAME && action == "Login")
            {
                return true;
            }
            // The original raw URL goes into ReturnUrl, encoded. For example, "/Agent/List?x=1"
            // becomes "%2fAgent%2fList%3fx%3d1".
            context.Result = new RedirectResult(FormsAuthentication.LoginUrl + "?ReturnUrl=" + HttpUtility.UrlEncode(context.HttpContext.Request.RawUrl));
            return false;
        }

        /// <summary>
        /// Default allows no anonymous actions. Derived controllers can open up specific actions.
        /// </summary>
        protected virtual bool IsAnonymousAllowedAction(ActionDescriptor action)
        {
            return false;
        }

        /// <see cref="Controller.OnActionExecuting(ActionExecutingContext)" />
        protected override void OnActionExecuting(ActionExecutingContext context)
        {
            // Route values are read as strings. The thread name includes them, so log lines can be
            // tied to the request.
            string controller = (string)context.RouteData.Values["controller"];
            string action = (string)context.RouteData.Values["action"];
            Utils.SetThreadName(@"Do request /" + controller + @"/" + action);

            // The header and nonce are set once per response. Child actions render into their
            // parent's response, which already has them.
            if (!context.IsChildAction)
            {
                // A new nonce per request. It is placed in the script-src directive and stored in
                // HttpContext.Items so the page can put the same value on its script tags.
                var nonce = Guid.NewGuid();

                var mqttWssEndPoint = string.Empty;
                string wingetApiUrl = ConfigurationManager.AppSettings["WingetApiUrl"];
                try
                {
                    // If the MQTT broker is unavailable, the only effect is that connect-src
                    // carries no wss endpoint. The request still continues.
                    mqttWssEndPoint = MqttEngine.GetMqttInfo().WssEndPoint;
                }
                catch (MqttNotAvailableException)
                {
                    _logger.Warn("Mqtt not available, CSP not authorizing wss:// connection");
                }


                // connect-src always allows the site itself, and adds the optional API URL from
                // the application settings and the broker's wss endpoint when each is set.
                var connectSrc = new List<string> { "'self'" };
                if (!string.IsNullOrWhiteSpace(wingetApiUrl))
                {
                    connectSrc.Add(wingetApiUrl);
                }
                if (!string.IsNullOrWhiteSpace(mqttWssEndPoint))
                {
                    connectSrc.Add("wss://" + mqttWssEndPoint);
                }

                // default-src allows the same rdp, ssh, vnc and remote-control schemes as the
                // protocol constants, along with https and wss.
                var cspHeaders = new[]
                {
                    "default-src https: rdp: ssh: vnc: teamviewer8: wss:",
                    $"script-src 'nonce-{nonce}' 'strict-dynamic' 'self' https://apis.google.com 'unsafe-eval'",
                    "object-src 'none'",
                    "base-uri 'none'",
                    "font-src 'self'",
                    "img-src 'self' data: https://www.gravatar.com *.googleusercontent.com 'unsafe-inline' 'unsafe-eval'",
                    "media-src 'none'",
                    "style-src 'self' 'unsafe-inline'",
                    "worker-src 'none'",
                    "connect-src " + string.Join(" ", connectSrc),
                };

                context.HttpContext.Response.AppendHeader("Content-Security-Policy", string.Join("; ", cspHeaders));
                context.HttpContext.Items["currentNonce"] = nonce;
            }

            // Refused requests never open a transaction, so OnResultExecuted has nothing to commit
            // for them.
            if (CanProcessActionExecuting(context, controller, action))
            {
                this.ProcessActionExecuting(context, controller, action);
            }
        }

        /// <summary>
        /// Opens the transaction first, so every branch below runs with it. Precedence order:
        /// default password change, then 2FA setup, then registration, then the error page, then
        /// normal preprocessing.
        /// </summary>
        private void ProcessActionExecuting(ActionExecutingContext context, string controller, string action)
        {
            this.InitializeTransaction();

            // The error page, the password or 2FA setup pages, and login or logout are excluded
            // from the user checks. This keeps those redirects from looping.
            bool isErrorAction = controller == "Manager" && action == "Error";
            bool requiresDefaultPasswordChange = false;
            bool requiresTwoFactorConfiguration = false;
            bool isChangePasswordOrTwoFaConfigAction = controller == ACCOUNT_CONTROLLER_NAME &&
                                                       (action == "ChangeDefaultPassword" || action == "Configure2Fa" ||
                                                        action == "GetQRCode");
            bool isLogin = controller == ACCOUNT_CONTROLLER_NAME && (action == "Login" || action == "Logout");

            if (this.User.Identity.IsAuthenticated &&
                !isErrorAction &&
                !isChangePasswordOrTwoFaConfigAction &&
                !isLogin)
            {
                var user = this.LoggedUser;
                if (user != null)
                {
                    requiresDefaultPasswordChange = RequiresDefaultPasswordChange(user);
                    requiresTwoFactorConfiguration = RequiresTwoFactorConfiguration(user);
                }
            }

            // Despite its name, true means the lock UI is shown and the action lacks
            // AllowNotRegistered, so the request goes to the Registration route.
            bool isLicenseAllowingAction = _licenseManager.DisplayLockUi() && !context.ActionDescriptor.GetCustomAttributes(true).Any(x => x is AllowNotRegisteredAttribute);

            if (requiresDefaultPasswordChange)
            {
                RedirectToRoute(context, "ChangeDefaultPassword");
            }
            else if (requiresTwoFactorConfiguration)
            {
                RedirectToRoute(context, "Configure2Fa");
            }
            else if (!isChangePasswordOrTwoFaConfigAction && isLicenseAllowingAction)
            {
                RedirectToRoute(context, "Registration");
            }
            else if (isErrorAction)
            {
                base.OnActionExecuting(context);
            }
            else
            {
                this.ExecuteActionPreprocessing(context);
            }
        }

        /// <summary>
        /// Redirects to the named route's URL (Response.RedirectToRoute, which Mono's
        /// HttpResponseWrapper does not implement).
        /// </summary>
        private static void RedirectToRoute(ActionExecutingContext context, string routeName)
        {
            // The route is resolved with empty values, and false keeps the response from being
            // ended right away.
            context.HttpContext.Response.Redirect(RouteTable.Routes.GetVirtualPath(context.RequestContext, routeName, new RouteValueDictionary()).VirtualPath, false);
        }

        /// <summary>
        /// The stored admin password last found not to be the default word, so that the salted
        /// hash is not derived again at each request.
        /// </summary>
        private static string nonDefaultAdminPassword;

        /// <summary>
        /// Only the literal admin login whose stored password is the default word counts, in any
        /// stored form (an older hash compares ignoring hex casing). An empty stored password
        /// never triggers the change.
        /// </summary>
        private static bool RequiresDefaultPasswordChange(UserPoco user)
        {
            if (string.IsNullOrWhiteSpace(user.Password)) return false;

            bool isDefaultLogin = user.Login == "admin";
            // Hashing is skipped when the stored value equals the one already cached as
            // non-default. Example: a stored hash of the default word verifies, so a change is
            // required. After the admin changes it, the new hash fails verification once, gets
            // cached, and later requests skip the check.
            bool isUsingDefaultPassword = isDefaultLogin && user.Password != nonDefaultAdminPassword && AccountManager.VerifyPassword("admin", user.Password);
            // The cache is static and shared by all requests and threads. It holds a single value.
            if (isDefaultLogin && !isUsingDefaultPassword) nonDefaultAdminPassword = user.Password;
            return isDefaultLogin && isUsingDefaultPassword;
        }

        /// <summary>
        /// Two cases trigger setup. Either 2FA is required globally and the user has not enabled
        /// it, or the user has enabled 2FA but has no secret key stored, whatever the global
        /// setting.
        /// </summary>
        private static bool RequiresTwoFactorConfiguration(UserPoco user)
        {
            return (ConfigurationManager.Is2FaRequired() && !user.TwoFAEnabled) || (user.TwoFAEnabled && string.IsNullOrWhiteSpace(user.SecretKey));
        }

        /// <summary>
        /// A non-null result from PreprocessAction replaces the action entirely. Any exception here
        /// is logged and the session closed, and the action is then skipped with status 500.
        /// </summary>
        private void ExecuteActionPreprocessing(ActionExecutingContext context)
        {
            try
            {
                ActionResult result = this.PreprocessAction(this.Transaction);
                if (result != null)
                {
                    context.Result = result;
                }
                else
                {
                    base.OnActionExecuting(context);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while OnActionExecuting request", e);
                // The session is closed without a commit, and the 500 result replaces the action.
                Transaction?.CloseSession();
                context.Result = new HttpStatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }


        /// <see cref="Controller.OnResultExecuted(ResultExecutedContext)" />
        protected override void OnResultExecuted(ResultExecutedContext filterContext)
        {
            // The commit happens after the result has been executed, so data loaded while the view
            // renders is read within the still-open transaction. OnRequestFinalized therefore runs
            // with the session already closed.
            base.OnResultExecuted(filterContext);

            if (this.Transaction != null)
            {
                this.Transaction.Commit();
                this.Transaction.CloseSession();

                if (this.OnRequestFinalized != null)
                {
                    OnRequestFinalized();
                }
            }

            // For AJAX requests, status 400, 401, 403 and 404 are mapped to the matching Account
            // error actions with the code as errorcode. Other codes are left as they are.
            if (WebUtils.IsAjaxRequest(filterContext.HttpContext))
            {
                // Redirecting to error pages in case of server side errors
                switch (filterContext.HttpContext.Response.StatusCode)
                {
                    case (int)HttpStatusCode.BadRequest:
                        RouteValueDictionary badRequestDictionary = new RouteValueDictionary(new { controller = ACCOUNT_CONTROLLER_NAME, action = "BadRequest", errorcode = "400" });
                        filterContext.Result = new RedirectToRouteResult(badRequestDictionary);
                        break;
                    case (int)HttpStatusCode.Unauthorized:
                        RouteValueDictionary unauthorizedDictionary = new RouteValueDictionary(new { controller = ACCOUNT_CONTROLLER_NAME, action = "NotAuthorized", errorcode = "401" });
                        filterContext.Result = new RedirectToRouteResult(unauthorizedDictionary);
                        break;
                    case (int)HttpStatusCode.Forbidden:
                        RouteValueDictionary forbiddenDictionary = new RouteValueDictionary(new { controller = ACCOUNT_CONTROLLER_NAME, action = "Forbidden", errorcode = "403" });
                        filterContext.Result = new RedirectToRouteResult(forbiddenDictionary);
                        break;
                    case (int)HttpStatusCode.NotFound:
                        RouteValueDictionary notFoundDictionary = new RouteValueDictionary(new { controller = ACCOUNT_CONTROLLER_NAME, action = "NotFound", errorcode = "404" });
                        filterContext.Result = new RedirectToRouteResult(notFoundDictionary);
                        break;
                }
                // Keeps forms authentication from turning an AJAX 401 into a redirect to the login
                // page.
                filterContext.HttpContext.Response.SuppressFormsAuthenticationRedirect = true;
            }
        }

        /// <see cref="Controller.OnException(ExceptionContext)" />
        protected override void OnException(ExceptionContext filterContext)
        {
            // Each exception in the inner-exception chain is logged on its own line. The
            // transaction is rolled back whenever one exists, whether or not the exception is
            // handled here.
            base.OnException(filterContext);

            // log all exceptions
            Exception e = filterContext.Exception;
            Logger.GetLogger(this).Error("Error on controller");
            while (e != null)
            {
                Logger.GetLogger(this).Error(e);
                e = e.InnerException;
            }

            // rollback transaction no matter what
            if (this.Transaction != null)
            {
                this.Transaction.Rollback();
            }

            int statusCode = 0;

            // Request validation failures are replaced by a localized exception, so the client
            // gets the localized JSON form below instead of the raw message.
            if (filterContext.Exception is HttpRequestValidationException)
            {
                filterContext.Exception = new LocalizedException("HttpRequestValidationException_Message");
            }

            // LocalizedException becomes JSON with its message and localization key, using the
            // status code the exception carries.
            if (filterContext.Exception is LocalizedException)
            {
                LocalizedException lex = filterContext.Exception as LocalizedException;
                statusCode = (int)lex.StatusCode;
                filterContext.ExceptionHandled = true;
                var exceptionResult = new ExceptionResult
                {
                    Message = lex.Message,
                    LocalizationKey = lex.LocalizationKey
                };
                filterContext.Result = Json(exceptionResult, JsonRequestBehavior.AllowGet);
            }
            else if (filterContext.Exception is RedirectException)
            {
                // RedirectException becomes JSON with status 500 that holds the redirect target
                // and its data for the client.
                RedirectException redirectException = filterContext.Exception as RedirectException;
                statusCode = 500;
                filterContext.ExceptionHandled = true;
                var redirectJson = JsonConvert.SerializeObject(new RedirectData { Target = redirectException.Target, Data = redirectException.TargetData });
                filterContext.Result = Content(redirectJson, "application/json");
            }

            // Only handled exceptions reach this point. The response is cleared and tagged with
            // the exception type name, for example "LocalizedException" for a replaced validation
            // failure. Any other exception is left to the default pipeline.
            if (filterContext.ExceptionHandled)
            {
                var typeEx = filterContext.Exception.GetType();
                filterContext.HttpContext.Response.Clear();
                filterContext.HttpContext.Response.AddHeader("Provider-Error-Type", typeEx.Name);
                filterContext.HttpContext.Response.StatusCode = statusCode;
            }

        }
        #endregion
        /// <summary>
        /// Resolved from the request through the request extension, using the current transaction.
        /// </summary>
        protected Guid GetCurrentAgentIdentifier()
        {
            return base.Request.GetDeviceGuid(this.Transaction);
        }

        /// <summary>
        /// The returned path ends with a separator. The folder is created on first use.
        /// </summary>
        protected string GetRepositoryFileFolder()
        {
            string folder = this.HttpContext.Server.MapPath($"{SysIOPath.DirectorySeparatorChar}{REPOSITORY_FILES}{SysIOPath.DirectorySeparatorChar}");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder); // Create the file directory
            }

            return folder;
        }

        /// <summary>
        /// Same as the repository folder, but for the dfm folder.
        /// </summary>
        protected string GetDfmFileFolder()
        {
            string folder = this.HttpContext.Server.MapPath($"{SysIOPath.DirectorySeparatorChar}{DFM_FILES}{SysIOPath.DirectorySeparatorChar}");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder); // Create the file directory
            }

            return folder;
        }

        /// <summary>
        /// Only enabled plugins are considered. Each resulting command goes through AddCommand with
        /// notification, so in a single-agent view it is published at once instead of queued.
        /// </summary>
        protected void AddPluginCommand(AttachPluginCommandType pluginType)
        {
            IList<PluginPoco> pluginList = daoFactory.CreateDaoPlugin(Transaction).GetAllEnabled();
            var pluginsCommand = new List<CommandPoco>();

            if (pluginType == AttachPluginCommandType.Inventory)
            {
                pluginsCommand.AddRange(PluginsManager.Instance.GetInventoryPluginsCommand(pluginList));
            }

            foreach (CommandPoco commandPoco in pluginsCommand)
            {
                AddCommand(commandPoco.BinaryCommand, true, false);
            }
        }

        /// <summary>
        /// True when the "g" request parameter names an existing agent, or when the request
        /// extension reports a single view. Each call queries the agent table.
        /// </summary>
        protected bool IsSingleView()
        {
            bool isSingle = false;
            Guid guid = Request.Params.Get("g").ConvertToGuid();
            if (daoFactory.CreateDaoAgent(Transaction).Get(guid) != null || Request.IsSingleView())
            {
                isSingle = true;
            }

            return isSingle;
        }


        /// <summary>
        /// Just a PartialView for webApplication.js update
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult NotAvailable()
        {
            return PartialView();
        }

        /// <summary>
        /// Returns its partial view without a model. Output caching is disabled so the response is
        /// rebuilt on every call.
        /// </summary>
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult NotInScope()
        {
            return PartialView();
        }

        #region QuickExport
        // Boolean to true when the file is available
        private static object currentState;
        /// <summary>
        /// Static and created lazily. It maps a generated file name to its export stream until that
        /// file is downloaded, and is shared by all users.
        /// </summary>
        private static IDictionary<string, FileStreamResult> QuickExports;

        /// <summary>
        /// Returns currentState as is. While an export runs it is a localized status string. At the
        /// end it is a boolean, true if the file was stored. On failure it is an error string.
        /// Because the value is static, it reflects the most recent export started by any user.
        /// </summary>
        [NotPluginMenuMethod]
        [HttpGet]
        [AuthorizeAttribute(Roles = "reporting_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public virtual JsonResult QuickExportProgress()
        {
            object result = null;
            if (currentState != null)
            {
                result = currentState;
            }
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Depends on derived overrides of GetReportingQuery(out name) and GetData. If GetData
        /// returns null, nothing is exported and the result is null. Any failure while fetching or
        /// formatting becomes an error status and a null result.
        /// </summary>
        protected JsonResult QuickExport(string format, string sidx, string sord, string[] filters, string[] propvalues, int groupid = -1)
        {
            JsonResult result = null;
            currentState = Localization.Instance["QuickExport_GettingDataFromDataBase"];

            string name = string.Empty;
            ReportingQuery query = GetReportingQuery(out name);
            query.AddAutomaticallyNeededProperties();

            // Getting Data
            IQueryBuilder builder = GetData(query, sidx, sord, filters, propvalues, groupid);

            // throwException is true here, so FinalizeExport rethrows its errors and this catch
            // sets the error status.
            if (builder != null)
            {
                try
                {
                    IList<object> data = builder.GetData<object>();

                    // Formating Data based on user format choice
                    result = FinalizeExport(data, query.Properties, format, name, throwException: true);
                }
                catch (Exception)
                {
                    currentState = string.Format(Localization.Instance["QuickExport_ErrorDuringQuickExport"], format.ToUpper(this.BrowserCulture));
                }
            }
            return result;
        }

        /// <summary>
        /// Formats the data with the subclass-extended formatter in the browser culture and keeps
        /// the bytes in memory. It then stores them for DownloadFileExport and returns the file
        /// name as JSON.
        /// </summary>
        protected JsonResult FinalizeExport(IList<object> data, List<QueryProperty> properties, string format, string name, bool throwException = false)
        {
            JsonResult result = null;
            currentState = string.Format(Localization.Instance["QuickExport_ProcessingQuickExport"], format.ToUpper(this.BrowserCulture));
            try
            {
                ReportingExportFormatter reportingFormatter = new ReportingExportFormatter(format);
                this.ExtendsReportingExportFormatter(reportingFormatter);
                MemoryStream ms = new MemoryStream(reportingFormatter.Format(properties, data, this.BrowserCulture));
                DateTime current = DateTime.Now;

                // Example: name "Agent list" with format "CSV" becomes "Agentlist-", then the
                // server's current local time in its default text form, then ".csv".
                name = name.Replace(" ", "") + "-" + current.ToString() + "." + format.ToLower();

                if (QuickExports == null)
                {
                    QuickExports = new Dictionary<string, FileStreamResult>();
                }

                // If that name is already stored, nothing is added, the result stays null and the
                // status becomes false.
                if (!QuickExports.ContainsKey(name))
                {
                    QuickExports.Add(name, new FileStreamResult(ms, "application/octet-stream") { FileDownloadName = name });
                    result = Json(name, JsonRequestBehavior.AllowGet);
                }

                currentState = result != null;
            }
            catch (Exception ex)
            {
                // QuickExport asks for a rethrow so it can report the error. Other callers get the
                // error status set here.
                if (throwException)
                {
                    throw ex;
                }
                else
                {
                    currentState = string.Format(Localization.Instance["QuickExport_ErrorDuringQuickExport"], format.ToUpper(this.BrowserCulture));
                }
            }
            return result;
        }

        /// <summary>
        /// Base version returns null with an empty name. Controllers that use QuickExport must
        /// override it.
        /// </summary>
        protected virtual ReportingQuery GetReportingQuery(out string name)
        {
            name = string.Empty;
            return null;
        }

        /// <summary>
        /// Base version returns null, which makes QuickExport return without exporting.
        /// </summary>
        protected virtual IQueryBuilder GetData(ReportingQuery query, string sidx, string sord, string[] filters, string[] propvalues, int groupId = -1)
        {
            return null;
        }

        [NonAction]
        protected virtual FileStreamResult DownloadFile(string filename)
        {
            FileStreamResult result = new FileStreamResult(new MemoryStream(Encoding.ASCII.GetBytes(filename)), "application/octet-stream")
            {
                FileDownloadName = SysIOPath.GetFileName(filename)
            };
            return result;
        }

        /// <summary>
        /// Called on each new formatter before formatting. The base version does nothing.
        /// </summary>
        protected virtual void ExtendsReportingExportFormatter(ReportingExportFormatter reportingFormatter) { }

        [NotPluginMenuMethod]
        [AuthorizeAttribute(Roles = "reporting_right")]
        [AcceptVerbs(HttpVerbs.Get)]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public FileStreamResult DownloadFileExport(string filename)
        {
            FileStreamResult result = null;
            // One-shot download. The entry is removed when fetched, so a second request for the
            // same name returns null.
            if (QuickExports != null && QuickExports.ContainsKey(filename))
            {
                result = QuickExports[filename];
                QuickExports.Remove(filename);
            }
            return result;
        }
        #endregion QuickExport
        /// <summary>
        /// Update a grantable poco with new groups granted.
        /// Use this in update method of a grantable poco.
        /// </summary>
        /// <remarks>
        /// Do not add an entity without assure grant access before.
        /// </remarks>
        /// <param name="grantable">the grantable poco to update</param>
        /// <param name="listGroupsGranted">String[] of id of groups to grant. Includes Unassigned Agent and current user scope.</param>
        [NonAction]
        public void UpdateGrantablePocoWithNewGroupsGranted(IGrantable grantable, string listGroupsGranted)
        {
            // Replaces the grantable's GroupsGranted with a new list filled from the id string.
            var groupsGranted = new List<GroupManual>();
            this.UpdateGrantablePocoWithNewGroupsGranted(groupsGranted, listGroupsGranted);
            grantable.GroupsGranted = groupsGranted;
        }

        [NonAction]
        public void UpdateGrantablePocoWithNewGroupsGranted(IList<GroupManual> groupsGranted, string listGroupsGranted)
        {
            DaoGroupManual daoGroup = this.daoFactory.CreateDaoGroupManual(this.Transaction);

            // The id string is expanded against the logged user and the root group, and the
            // matching groups are appended to the given list.
            string[] groups = ManagerCommon.getGroupsGrantedArray(listGroupsGranted, this.LoggedUser, daoGroup.GetRootGroup());
            daoGroup.GetGroupsGranted(groups, groupsGranted);
        }

        /// <summary>
        /// Returns null on success, and the caller then uses callbackResult. Returns 400 without a
        /// logged user, 404 for an unknown group and 401 for a group outside the user's rights.
        /// Other exceptions propagate.
        /// </summary>
        protected ActionResult ProcessWithGroup<T>(int groupId, GroupActionHandler<T> callback, out T callbackResult)
        {
            callbackResult = default(T);
            if (LoggedUser == null)
            {
                return new HttpStatusCodeResult((int)HttpStatusCode.BadRequest);
            }

            DaoGroupManual daoGroup = this.daoFactory.CreateDaoGroupManual(this.Transaction);
            try
            {
                callbackResult = Miletia.Dao.Utils.QueryUtils.Do(daoGroup, LoggedUser, groupId, callback);
            }
            catch (GroupNotFoundException)
            {
                return HttpNotFound();
            }
            catch (UnauthorizedGroupException)
            {
                return new HttpUnauthorizedResult();
            }
            return null;
        }

        /// <summary>
        /// Without a logged user it returns default(T). Group lookup and authorization exceptions
        /// propagate to the caller, unlike in the overload above.
        /// </summary>
        protected T ProcessWithGroup<T>(int groupId, GroupActionHandler<T> callback)
        {
            if (LoggedUser == null)
            {
                return default(T);
            }

            DaoGroupManual daoGroup = this.daoFactory.CreateDaoGroupManual(this.Transaction);
            return Miletia.Dao.Utils.QueryUtils.Do(daoGroup, LoggedUser, groupId, callback);
        }

        /// <summary>
        /// Android agents are hidden when the Android engine is missing or stopped, or when the
        /// user lacks the android_manage role.
        /// </summary>
        protected bool ExcludeAndroidAgents => _androidEngine == null || !_androidEngine.IsRunning || !AccountManager.IsInRole(User, "android_manage");

        protected void ApplyAndroidRestrictions(QueryBuilder<AgentPoco> queryBuilder)
        {
            if (ExcludeAndroidAgents)
            {
                queryBuilder.AddFilter(x => x.OSFamily != OSFamily.Android);
            }
        }

        /// <summary>
        /// Builds the browser-side MQTT settings, including the broker credentials. GetMqttInfo can
        /// throw MqttNotAvailableException, which is not caught here.
        /// </summary>
        protected MqttJsOptions GetMqttJsOptions(bool includeAgentIdentifier = true)
        {
            MqttInfo info = MqttEngine.GetMqttInfo();
            MqttCredentials credentials = info.GetCredentials();
            // The agent identifier is read from the referrer only when requested. Passing false
            // avoids reading the referrer at all.
            string agentIdentifier = includeAgentIdentifier ? $"{AgentIdentifier}" : null;

            return new MqttJsOptions()
            {
                AgentIdentifier = agentIdentifier,
                Url = "wss://" + info.WssEndPoint,
                ClientId = info.MqttClientId,
                Username = credentials.User,
                Password = credentials.Password,
                RootTopic = info.MqttRootTopic
            };
        }

        /// <summary>
        /// Gets the breadcrumb group.
        /// </summary>
        /// <returns>The GroupManual associated with the GroupId inside the breadcrumb if there is one. If not return the rootgroup</returns>
        protected GroupManual GetBreadcrumbGroup()
        {
            // Uses the breadcrumb group id from the DataSession when one is set. Otherwise it
            // returns the root group.
            var daoGroup = this.daoFactory.CreateDaoGroupManual(this.Transaction);
            var groupId = this.DataSession.BreadcrumbGroup;
            if (groupId.HasValue)
            {
                return daoGroup.Get(groupId.Value);
            }

            return daoGroup.GetRootGroup();
        }

        /// <summary>
        /// Re-checks the logged user's password before reading token data. An empty token raises
        /// ArgumentOutOfRangeException, a blank password raises ArgumentNullException, and a failed
        /// authentication raises AuthenticationException.
        /// </summary>
        protected T GetTokenData<T>(Guid token, string password)
        {
            if (token == Guid.Empty)
                throw new ArgumentOutOfRangeException(nameof(token));

            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentNullException(nameof(password));

            // Both login and password are trimmed before authenticating.
            AuthenticationUser user = new AuthenticationUser
            {
                Username = this.LoggedUser.Login.Trim(),
                Password = password.Trim()
            };

            AuthenticationUser result = Authenticator.Authenticate(user);
            if (!result.IsAuthenticated)
                throw new AuthenticationException();

            return TokenManager.GetData<T>(token, this.LoggedUser);
        }

        /// <summary>
        /// Returns null for a blank string. Otherwise it deserializes grid filter JSON of the same
        /// shape as FILTER_HIDE_MS_STORE_APPS, a groupOp with a list of field, op and data rules.
        /// </summary>
        protected GridFilters GetGridFilters(string filters)
        {
            if (string.IsNullOrWhiteSpace(filters))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<GridFilters>(filters);
        }

        /// <summary>
        /// Uses the command's own name when it is set. Otherwise the last dot-separated part of
        /// CommandType becomes the localization key, so "Ns.Sub.SomeCommand" looks up
        /// "SomeCommand".
        /// </summary>
        protected static string LocalizeCommandName(CommandModel command)
        {
            var name = command.BinaryCommand?.CommandName;
            if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(command.CommandType))
            {
                var cmdType = command.CommandType.Split('.').LastOrDefault();
                if (cmdType != null)
                {
                    name = Localization.Instance[cmdType];
                }
            }

            return name;
        }

        /// <summary>
        /// Example: taskName "Update" with localizedName "SetNamedTaskToObsolete" whose text is
        /// "{0} obsolete" gives "Update obsolete". With a device name it becomes "Update obsolete -
        /// " plus that name. An unknown key is used as literal text, and an empty name falls back
        /// to PublishTask_DefaultName.
        /// </summary>
        protected static string LocalizeTaskName(DaoTask daoTask, string taskName, string localizedName, int? taskId = null)
        {
            var name = taskName;
            if (!string.IsNullOrWhiteSpace(localizedName))
            {
                if (Localization.TryGet(localizedName, out name))
                {
                    if (localizedName == "SetNamedTaskToObsolete")
                    {
                        name = string.Format(name, taskName);
                    }
                }
                else
                {
                    name = localizedName;
                }
            }

            // The type pattern also rejects a null device name, so the suffix is only added when
            // the DAO returns a string.
            if (taskId.HasValue && daoTask.GetDeviceName(taskId.Value) is string deviceName)
            {
                return string.IsNullOrWhiteSpace(name) ? deviceName : name + " - " + deviceName;
            }

            return string.IsNullOrWhiteSpace(name) ? Localization.Instance["PublishTask_DefaultName"] : name;
        }

        /// <summary>
        /// A breadcrumb agent takes precedence and leaves group null. A group is only reported when
        /// it is not the root group. Both outputs stay null at the root with no agent selected.
        /// </summary>
        protected void GetBreadcrumbCurrentData(out int? group, out Guid? device)
        {
            var rootGroup = this.daoFactory.CreateDaoGroupManual(this.Transaction).GetRootGroup();
            device = null;
            group = null;
            if (this.DataSession.BreadcrumbAgent.HasValue)
            {
                device = this.DataSession.BreadcrumbAgent.Value;
            }
            else if (this.DataSession.BreadcrumbGroup.HasValue && this.DataSession.BreadcrumbGroup != rootGroup?.Id)
            {
                group = this.DataSession.BreadcrumbGroup.Value;
            }
        }
    }
}
