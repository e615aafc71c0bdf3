/*
 * Builds the manager's external HTTPS address from the DNS name read by DaoManagerConfiguration
 * and the SSL port from server administration. It also decides whether a user may see an agent,
 * picks a display name for a scheduled task, and saves per-list paging sizes for a user.
 * UpdateUserUISettings compares the requested paging with the user's in-memory settings. Only when
 * they differ does it hand the write to UpdateDaoUserUISettings, on a thread-pool task with its
 * own DaoContext, so the caller returns before the save finishes. The only shared state is the
 * static logger.
 */
using System;

using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.UISettings;
using Miletia.Web.Server.Administration;
using Miletia.Common.Utils;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Utils;
using System.Threading.Tasks;

namespace Miletia.Common.Manager
{
    /// <summary>
    /// Classe contenants des méthodes utilitaires liées au manager
    /// </summary>
    public static class ManagerUtils
    {
        #region private attributes

        /// <summary>
        /// Static logger bound to this type; DnsAddress reports through it, while
        /// GetExternalHttpsAddress logs through Logger.GetLogger() instead.
        /// </summary>
        private static readonly ILogger _logger = Logger.GetLogger(typeof(ManagerUtils));

        #endregion

        #region properties
        /// <summary>
        /// The DNS address
        /// </summary>
        public static string DnsAddress
        {
            get
            {
                // Read from configuration on every access, with no caching.
                string dns = DaoManagerConfiguration.GetDns();
                // A blank or whitespace-only value is only logged; it is still returned, so
                // callers can receive null or an empty string.
                if (string.IsNullOrWhiteSpace(dns))
                {
                    string errorMessage = string.Format("Something goes wrong when getting the Manager External Address from the database and from IIS binding");
                    _logger.Error(errorMessage);
                }

                return dns;
            }
        }

        /// <summary>
        /// Gets the external HTTPS address.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <returns>the external HTTPS address</returns>
        public static string GetExternalHttpsAddress(string host = null)
        {
            string url = null;

            // The host argument and the machine name are used only by the fallback URL in the
            // catch block, not by the normal path.
            if (string.IsNullOrEmpty(host))
            {
                host = System.Environment.MachineName;
            }

            int port = ServerAdministration.GetServerAdministration().GetPortSSL();
            string agentURL = DnsAddress;

            try
            {
                UriBuilder uri = new UriBuilder(Uri.UriSchemeHttps, agentURL, port);
                url = uri.Uri.ToString();
            }
            catch (Exception e)
            {
                string errorMessage = $"Something goes wrong when getting the Manager External Address from the settings view => {agentURL}";
                Logger.GetLogger().Error(errorMessage, e);
                url = $@"{Uri.UriSchemeHttps}://{host}:{port}";
            }

            return url;
        }

        #endregion

        #region methods

        /// <summary>
        /// Determines whether the user has access to the agent.
        ///<param name="agent">The agent</param>
        ///<param name="daoContext">The daoContext.</param>
        /// <param name="username">The username.</param>
        /// <returns>True if the user has access</returns>
        /// </summary>
        public static bool IsInUserScope(this AgentPoco agent,IDaoContext daoContext, string username)
        {
            var daoUser = daoContext.Create<DaoUser>();
            var currentUser = daoUser.GetByName(username);
            
            // There are three ways to pass: the user is a super admin, IsGranted on the agent's
            // group returns exactly 1, or the agent has no group and the user has rights on
            // unassigned agents.
            return currentUser.IsSuperAdmin() || currentUser.IsGranted(agent.Group) == 1 || (agent.Group == null && currentUser.HasUnassigned);
        }

        /// <summary>
        /// Gets the name of the task scheduled.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns></returns>
        public static string GetTaskScheduledName(this ScheduledTaskPoco task, SchedulingConfiguration configuration)
        {
            // A null task falls back to the localized default name, but when the configuration has
            // a template, the template's name wins over both.
            string scheduledName = task != null ? task.Name : Localization.Instance["PublishTask_DefaultName"];
            
            if (configuration.Template == null)
            {
                return scheduledName;
            }

            return configuration.Template.Name;
        }

        /// <summary>
        /// Updates the UI settings for user.
        /// </summary>
        /// <param name="currentUser">The current user.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="requestPaging">The request paging.</param>
        public static void UpdateUserUISettings(UserPoco currentUser, UserPagingConfiguration eventType, int requestPaging)
        {
            // None means nothing differs, so no save is started.
            UserPagingConfiguration updateType = UserPagingConfiguration.None;

            switch (eventType)
            {
                case UserPagingConfiguration.Devices:
                    // With the null-conditional operator, a missing UISettings makes the left side
                    // null, and null != requestPaging is true. For example, null settings and a
                    // request of 25 still select Devices for saving.
                    if (currentUser.UISettings?.DevicesListPaging != requestPaging)
                    {
                        updateType = UserPagingConfiguration.Devices;
                    }
                    break;
                case UserPagingConfiguration.TaskHistory:
                    if (currentUser.UISettings?.TaskHistoryPaging != requestPaging)
                    {
                        updateType = UserPagingConfiguration.TaskHistory;
                    }
                    break;
                case UserPagingConfiguration.Tasks:
                    if (currentUser.UISettings?.TaskPaging != requestPaging)
                    {
                        updateType = UserPagingConfiguration.Tasks;
                    }
                    break;
                case UserPagingConfiguration.Commands:
                    if (currentUser.UISettings?.CommandPaging != requestPaging)
                    {
                        updateType = UserPagingConfiguration.Commands;
                    }
                    break;
                case UserPagingConfiguration.Incidents:
                    if (currentUser.UISettings?.IncidentPaging != requestPaging)
                    {
                        updateType = UserPagingConfiguration.Incidents;
                    }
                    break;
                case UserPagingConfiguration.Upload:
                    if (currentUser.UISettings?.UploadPaging != requestPaging)
                    {
                        updateType = UserPagingConfiguration.Upload;
                    }
                    break;
                case UserPagingConfiguration.Download:
                    if (currentUser.UISettings?.DownloadPaging != requestPaging)
                    {
                        updateType = UserPagingConfiguration.Download;
                    }
                    break;
                case UserPagingConfiguration.Faf:
                    if (currentUser.UISettings?.AgentCustomFieldPaging != requestPaging)
                    {
                        updateType = UserPagingConfiguration.Faf;
                    }
                    break;
                // Any other value, including None, leaves updateType at None, so nothing is saved.
                default:
                    break;
            }

            if (updateType != UserPagingConfiguration.None)
            {
                // The task is neither awaited nor stored. The caller continues at once, any
                // exception from the save stays on that task, and currentUser itself is not
                // changed here.
                Task.Run(() =>
                {
                    UpdateDaoUserUISettings(updateType, requestPaging, currentUser.Id);
                });
            }
        }

        /// <summary>
        /// Applies one paging value to the stored user record identified by userId, reloading the
        /// user rather than reusing the caller's object.
        /// </summary>
        private static void UpdateDaoUserUISettings(UserPagingConfiguration updateType, int requestPaging, int userId)
        {
            // A context is created and disposed here, separate from any context the caller holds,
            // because this runs on a background task that may outlive the caller.
            using (var daoContext = DaoContext.Create())
            {
                var daoUser = daoContext.Create<DaoUser>();
                var updateUser = daoUser.Get(userId);
                // If the user no longer exists, nothing is written.
                if (updateUser != null)
                {
                    // When no settings are stored yet, a new settings object receives this one
                    // paging value, and its other fields keep their defaults.
                    var uiSettings = updateUser.UISettings ?? new UserUISettingsPoco();

                    switch (updateType)
                    {
                        case UserPagingConfiguration.Devices:
                            uiSettings.DevicesListPaging = requestPaging;
                            break;
                        case UserPagingConfiguration.TaskHistory:
                            uiSettings.TaskHistoryPaging = requestPaging;
                            break;
                        case UserPagingConfiguration.Tasks:
                            uiSettings.TaskPaging = requestPaging;
                            break;
                        case UserPagingConfiguration.Commands:
                            uiSettings.CommandPaging = requestPaging;
                            break;
                        case UserPagingConfiguration.Faf:
                            uiSettings.AgentCustomFieldPaging = requestPaging;
                            break;
                        case UserPagingConfiguration.Incidents:
                            uiSettings.IncidentPaging = requestPaging;
                            break;
                        case UserPagingConfiguration.Upload:
                            uiSettings.UploadPaging = requestPaging;
                            break;
                        case UserPagingConfiguration.Download:
                            uiSettings.DownloadPaging = requestPaging;
                            break;
                        default:
                            break;
                    }

                    // Reassigning is required for the case where a new settings object was created
                    // above. Otherwise it writes back the same object that was changed in place.
                    updateUser.UISettings = uiSettings;
                    daoUser.Update(updateUser);
                }
            }
        }

        #endregion
    }
}
