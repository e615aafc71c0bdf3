/*
 * Builds data-access objects that are each bound to a caller-supplied DaoTransaction, and also
 * creates those transactions. A caller first gets a transaction from CreateDaoTransaction or
 * CreateReadOnlyDaoTransaction, which open its session before returning it. The caller then passes
 * that same transaction to any Create method, so every object built with it works through one
 * shared session. The generic Create<T> finds a constructor at run time through reflection, while
 * the named methods call constructors directly, and a few of them also pass an optional logger.
 * Most methods are virtual so a subclass can substitute its own instances; DisposeDatabaseServer
 * instead forwards to a static helper.
 */
#region Namespace
using System;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Identity;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Repository.WebService;
using Miletia.Dao.Repository.Scheduling;
using Miletia.Common.Logging;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.Inventory;
using Miletia.Dao.Repository.RemoteServices;
#endregion

namespace Miletia.Dao
{
    /// <summary>
    /// Holds no fields, so every result depends only on the arguments passed in and the types it
    /// constructs.
    /// </summary>
    public class DaoFactory
    {
        /// <summary>
        /// Passes a null logger, so T must declare a public constructor that takes exactly one
        /// DaoTransaction.
        /// </summary>
        public virtual T Create<T>(DaoTransaction daoTransaction)
            where T : class, IDao
        {
            return Create<T>(daoTransaction, null);
        }
        /// <summary>
        /// Resolves the constructor by reflection rather than through a direct call, so a missing
        /// or mismatched constructor shows up only when this runs, not when the calling code is
        /// built.
        /// </summary>
        public virtual T Create<T>(DaoTransaction daoTransaction, ILogger logger)
            where T : class, IDao
        {
            Type daoType = typeof(T);
            // The argument count decides which constructor is bound. A null logger gives a
            // one-element array, so the constructor must take only (DaoTransaction). A non-null
            // logger gives two elements, so it must take (DaoTransaction, ILogger). The default
            // binder does not fill optional parameters, so a constructor declared as
            // (DaoTransaction, ILogger logger = null) does not match the one-element case.
            object[] args = logger == null ? new object[] { daoTransaction } :
                new object[] {daoTransaction, logger};
            // The created object is always of type T, so the as-cast does not yield null here. A
            // missing constructor raises MissingMethodException, and an exception thrown inside
            // the constructor arrives wrapped in TargetInvocationException.
            return Activator.CreateInstance(daoType, args) as T;
        }        
        public virtual DaoApplicationProfile CreateDaoApplicationProfile(DaoTransaction transaction)
        {
            return new DaoApplicationProfile(transaction);
        }
        public virtual DaoAgent CreateDaoAgent(DaoTransaction transaction)
        {
            return new DaoAgent(transaction);
        }
        public virtual DaoAgentIdentity CreateDaoAgentIdentity(DaoTransaction transaction)
        {
            return new DaoAgentIdentity(transaction);
        }
        public virtual DaoAgentPulse CreateDaoAgentPulse(DaoTransaction transaction)
        {
            return new DaoAgentPulse(transaction);
        }
        public virtual DaoLastPulse CreateDaoLastPulse(DaoTransaction transaction)
        {
            return new DaoLastPulse(transaction);
        }
        /// <summary>
        /// Unlike the generic Create, this always calls the two-argument constructor, passing the
        /// logger through even when it is the null default.
        /// </summary>
        public virtual DaoTask CreateDaoTask(DaoTransaction transaction, ILogger logger = null)
        {
            return new DaoTask(transaction, logger);
        }

        public virtual DaoGroup CreateDaoGroup(DaoTransaction transaction)
        {
            return new DaoGroup(transaction);
        }        
        public virtual DaoGroupManual CreateDaoGroupManual(DaoTransaction transaction)
        {
            return new DaoGroupManual(transaction);
        }

        public virtual DaoGroupActiveDirectory CreateDaoGroupActiveDirectory(DaoTransaction transaction)
        {
            return new DaoGroupActiveDirectory(transaction);
        }

        public virtual DaoGroupDynamic CreateDaoGroupDynamic(DaoTransaction transaction)
        {
            return new DaoGroupDynamic(transaction);
        }

        /// <summary>
        /// Not virtual, so a subclass of this factory cannot substitute its own DaoGroupAuto; calls
        /// through a base reference always get this type.
        /// </summary>
        public DaoGroupAuto CreateDaoGroupAuto(DaoTransaction transaction)
        {
            return new DaoGroupAuto(transaction);
        }


        /// <summary>
        /// Builds a DaoTaskAssigned, whatever the method name suggests; it is also not virtual.
        /// </summary>
        public DaoTaskAssigned CreateDaoTaskManager(DaoTransaction transaction)
        {
            return new DaoTaskAssigned(transaction);
        }

        public virtual DaoCommand CreateDaoCommand(DaoTransaction transaction)
        {
            return new DaoCommand(transaction);
        }

        /// <summary>
        /// The transaction is returned with its session already open, so the objects built from it
        /// can use it straight away.
        /// </summary>
        public virtual DaoTransaction CreateDaoTransaction()
        {
            var transaction = new DaoTransaction();
            // Opening here, before the transaction is returned, means callers never see a
            // transaction without a session.
            transaction.OpenSession(false);
            return transaction;
        }
        /// <summary>
        /// Follows the same steps as CreateDaoTransaction and then sets IsReadOnly, which is the
        /// only difference between the two.
        /// </summary>
        public virtual DaoTransaction CreateReadOnlyDaoTransaction()
        {
            var transaction = new DaoTransaction();
            transaction.OpenSession(false);
            // The flag is set after OpenSession, so the session is opened the same way for both
            // kinds of transaction.
            transaction.IsReadOnly = true;
            return transaction;
        }
        /// <summary>
        /// Not virtual, and it touches no transaction made here; it works through the static
        /// DaoHelper.CurrentHelper.
        /// </summary>
        public void DisposeDatabaseServer()
        {
            DaoHelper.CurrentHelper.DisposeDatabaseServer();
        }

        public virtual DaoCommandResponse CreateDaoCommandResponse(DaoTransaction transaction)
        {
            return new DaoCommandResponse(transaction);
        }

        public virtual DaoManagerConfiguration CreateDaoManagerConfiguration(DaoTransaction transaction)
        {
            return new DaoManagerConfiguration(transaction);                
        }

        /// <summary>
        /// Not virtual, unlike CreateDaoInventoryMulti further down, so only the multi variant can
        /// be replaced by a subclass.
        /// </summary>
        public DaoInventory CreateDaoInventory(DaoTransaction transaction)
        {
            return new DaoInventory(transaction);
        }

        public virtual DaoLicense CreateDaoLicense(DaoTransaction transaction)
        {
            return new DaoLicense(transaction);
        }

        public DaoTemplate CreateDaoTemplate(DaoTransaction transaction)
        {
            return new DaoTemplate(transaction);
        }

        public DaoTaskRecurrent CreateDaoTaskRecurrent(DaoTransaction transaction)
        {
            return new DaoTaskRecurrent(transaction);
        }

        public virtual DaoConfigurationTaskRecurrent CreateDaoConfigurationTaskRecurrent(DaoTransaction transaction)
        {
            return new DaoConfigurationTaskRecurrent(transaction);
        }

        public virtual DaoUser CreateDaoUser(DaoTransaction transaction)
        {
            return new DaoUser(transaction);
        }

        public virtual DaoUserProfile CreateDaoUserProfile(DaoTransaction daoTransaction)
        {
            return new DaoUserProfile(daoTransaction);
        }

        public DaoRole CreateDaoRole(DaoTransaction transaction)
        {
            return new DaoRole(transaction);
        }

        public DaoFileBase CreateDaoFileBase(DaoTransaction transaction)
        {
            return new DaoFileBase(transaction);
        }

        public DaoFileAgent CreateDaoFileAgent(DaoTransaction transaction)
        {
            return new DaoFileAgent(transaction);
        }

        public DaoFileManager CreateDaoFileManager(DaoTransaction transaction)
        {
            return new DaoFileManager(transaction);
        }

        /// <summary>
        /// The logger is optional and passed straight to the constructor, so a null logger reaches
        /// DaoMonitoringRule unchanged.
        /// </summary>
        public virtual DaoMonitoringRule CreateDaoMonitoringRule(DaoTransaction transaction, ILogger logger = null)
        {
            return new DaoMonitoringRule(transaction, logger);
        }

        public virtual DaoConditionTrigger CreateDaoConditionTrigger(DaoTransaction transaction, ILogger logger = null)
        {
            return new DaoConditionTrigger(transaction, logger);
        }

        public virtual DaoMonitoringRuleAssigned CreateDaoMonitoringRuleAssigned(DaoTransaction transaction, ILogger logger = null)
        {
            return new DaoMonitoringRuleAssigned(transaction, logger);
        }

        public virtual DaoMonitoringRuleAlert CreateDaoMonitoringRuleAlert(DaoTransaction transaction, ILogger logger = null)
        {
            return new DaoMonitoringRuleAlert(transaction, logger);
        }

        /// <summary>
        /// Unlike the alert factory above it, this one takes no logger, so its constructor is
        /// called with the transaction alone.
        /// </summary>
        public virtual DaoMonitoringRuleAlertResult CreateDaoMonitoringRuleAlertResult(DaoTransaction transaction)
        {
            return new DaoMonitoringRuleAlertResult(transaction);
        }

        public virtual DaoMonitoringRulePerfAlert CreateDaoMonitoringRulePerfAlert(DaoTransaction transaction, ILogger logger = null)
        {
            return new DaoMonitoringRulePerfAlert(transaction, logger);
        }

        public virtual DaoMonitoringRulePerfAlertResult CreateDaoMonitoringRulePerfAlertResult(DaoTransaction transaction)
        {
            return new DaoMonitoringRulePerfAlertResult(transaction);
        }

        /// <summary>
        /// Follows the same optional-logger pattern as the monitoring-rule methods, passing the
        /// value through as given.
        /// </summary>
        public virtual DaoIncidentManagement CreateDaoIncidentManagement(DaoTransaction transaction, ILogger logger = null)
        {
            return new DaoIncidentManagement(transaction, logger);
        }

        /// <summary>
        /// Both online/offline methods take only a transaction and remain virtual.
        /// </summary>
        public virtual DaoOnlineOfflineRule CreateDaoOnlineOfflineRule(DaoTransaction transaction)
        {
            return new DaoOnlineOfflineRule(transaction);
        }

        public virtual DaoOnlineOfflineIncident CreateDaoOnlineOfflineIncident(DaoTransaction transaction)
        {
            return new DaoOnlineOfflineIncident(transaction);
        }
        /// <summary>
        /// The methods from here to CreateDaoLocalization are not virtual, so their results cannot
        /// be swapped by a subclass.
        /// </summary>
        public DaoRequest CreateDaoRequest(DaoTransaction transaction)
        {
            return new DaoRequest(transaction);
        }

        public DaoSqlFunction CreateDaoSqlFunction(DaoTransaction transaction)
        {
            return new DaoSqlFunction(transaction);
        }

        public DaoFileTransferConfiguration CreateDaoFileTransferConfiguration(DaoTransaction transaction)
        {
            return new DaoFileTransferConfiguration(transaction);
        }

        public DaoLocalization CreateDaoLocalization(DaoTransaction transaction)
        {
            return new DaoLocalization(transaction);
        }

        public virtual DaoRecipe CreateDaoRecipe(DaoTransaction transaction)
        {
            return new DaoRecipe(transaction);
        }

        public virtual DaoTrigActSettings CreateDaoTrigActSettings(DaoTransaction transaction)
        {
            return new DaoTrigActSettings(transaction);
        }

        public virtual DaoPluginAgent CreateDaoPluginAgent(DaoTransaction transaction)
        {
            return new DaoPluginAgent(transaction);
        }

        public virtual DaoPlugin CreateDaoPlugin(DaoTransaction transaction)
        {
            return new DaoPlugin(transaction);
        }

        public virtual DaoDeviceUser CreateDaoDeviceUser(DaoTransaction transaction)
        {
            return new DaoDeviceUser(transaction);
        }

        public virtual DaoReporting CreateDaoReporting(DaoTransaction transaction)
        {
            return new DaoReporting(transaction);
        }

        /// <summary>
        /// Returns DaoPluginConfig, so the type name and method name differ; callers find it under
        /// this name.
        /// </summary>
        public virtual DaoPluginConfig CreateDaoPluginConfiguration(DaoTransaction transaction)
        {
            return new DaoPluginConfig(transaction);
        }

        /// <summary>
        /// Marked Obsolete but still virtual and still constructs a DaoNotificationSystem, so
        /// existing callers and overrides keep working.
        /// </summary>
        [Obsolete]
        public virtual DaoNotificationSystem CreateDaoNotificationSystem(DaoTransaction transaction)
        {
            return new DaoNotificationSystem(transaction);
        }

        public virtual DaoCategory CreateDaoCategory(DaoTransaction transaction)
        {
            return new DaoCategory(transaction);
        }

        /// <summary>
        /// Passes the optional logger through, as CreateDaoUserNotification below does.
        /// </summary>
        public virtual DaoNotification CreateDaoNotification(DaoTransaction transaction, ILogger logger = null)
        {
            return new DaoNotification(transaction, logger);
        }

        public virtual DaoUserNotification CreateDaoUserNotification(DaoTransaction transaction, ILogger logger = null)
        {
            return new DaoUserNotification(transaction, logger);
        }

        /// <summary>
        /// The conformity methods each take only the transaction and can be overridden.
        /// </summary>
        public virtual DaoConformity CreateDaoConformity(DaoTransaction transaction)
        {
            return new DaoConformity(transaction);
        }
        public virtual DaoConformityProperty CreateDaoConformityProperty(DaoTransaction transaction)
        {
            return new DaoConformityProperty(transaction);
        }
        public virtual DaoSchedulingConfiguration CreateDaoSchedulingConfiguration(DaoTransaction transaction)
        {
            return new DaoSchedulingConfiguration(transaction);
        }
        public virtual DaoScheduledTask CreateDaoScheduledTask(DaoTransaction transaction)
        {
            return new DaoScheduledTask(transaction);
        }
        /// <summary>
        /// Like the neighbouring methods, this creates a new DaoApiKey on every call; nothing is
        /// cached.
        /// </summary>
        public virtual DaoApiKey CreateDaoApiKey(DaoTransaction transaction)
        {
            return new DaoApiKey(transaction);
        }
        public virtual DaoFileEngine CreateDaoFileEngine(DaoTransaction transaction)
        {
            return new DaoFileEngine(transaction);
        }
        public virtual DaoInventoryMulti CreateDaoInventoryMulti(DaoTransaction transaction)
        {
            return new DaoInventoryMulti(transaction);
        }
        /// <summary>
        /// The parameter is named daoTransaction here and below, but it is used the same way as
        /// transaction elsewhere.
        /// </summary>
        public virtual DaoConformityTemplateResult CreateDaoConformityTemplateResult(DaoTransaction daoTransaction)
        {
            return new DaoConformityTemplateResult(daoTransaction);
        }
        public virtual DaoCustomField CreateDaoCustomField(DaoTransaction daoTransaction)
        {
            return new DaoCustomField(daoTransaction);
        }
        /// <summary>
        /// The methods from here to the end are not virtual, so they always build exactly the named
        /// type.
        /// </summary>
        public DaoAgentCustomField CreateDaoAgentCustomField(DaoTransaction daoTransaction)
        {
            return new DaoAgentCustomField(daoTransaction);
        }
        public DaoCustomFieldFile CreateDaoCustomFieldFile(DaoTransaction daoTransaction)
        {
            return new DaoCustomFieldFile(daoTransaction);
        }
        public DaoAgentUpdateStatus CreateDaoAgentUpdateStatus(DaoTransaction daoTransaction)
        {
            return new DaoAgentUpdateStatus(daoTransaction);
        }
        /// <summary>
        /// The result shares the given transaction's session, as every object built by this factory
        /// does.
        /// </summary>
        public DaoRemoteServices CreateDaoRemoteServices(DaoTransaction daoTransaction)
        {
            return new DaoRemoteServices(daoTransaction);
        }
    }
}
