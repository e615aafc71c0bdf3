/*
 * Maps four remote-access services (Remote Desktop, VNC, TeamViewer and Secure Shell) between the
 * agent entity's RemoteServices collection and the RemoteServicesModel of the general
 * configuration. Each service has a LoadEntity overload that copies model fields onto its entity
 * and an ExtractModel overload that copies them back; each logs and returns false when the entity
 * is null. The generic LoadEntity finds the agent's one entity of a given type, then adds, updates
 * or removes it depending on whether the model part exists and whether Load succeeds. The
 * RemoteServicesModel overloads run these steps for all four services in turn and AND the results,
 * and extraction puts a default info object in place of any service the agent lacks.
 */
using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
using System;
using System.Linq;
using Miletia.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.RemoteServices;
using MyGeneralConfiguration = Miletia.Common.Models.GeneralConfiguration;

namespace Miletia.Dao.Adapter.Manager
{
    /// <summary>
    /// RemoteDesktop ad VNC model added to GeneralConfiguration.
    /// </summary>
    public class ManagerAdapter_2_17_11 : ManagerAdapter_2_17_9
    {
        #region Constructors

        /// <summary>
        /// Chains to the transaction constructor with a null DaoTransaction.
        /// </summary>
        public ManagerAdapter_2_17_11()
            : this(null)
        {
        }

        public ManagerAdapter_2_17_11(DaoTransaction transaction)
            : base(transaction)
        {
            // The base constructor runs first, so these assignments replace the MinVersion and
            // Parser values it set.
            MinVersion = new Version(2, 17, 11);
            Parser = new WrapParserV1(this);
        }

        #endregion Constructors

        #region Load (Model to Database)

        /// <summary>
        /// Both arguments must be non-null; otherwise the error is logged and false is returned
        /// with the entity untouched. For Remote Desktop, only the feature flag, enabled flags,
        /// port and running state are copied.
        /// </summary>
        protected virtual bool LoadEntity(RemoteDesktopPoco poco, RemoteDesktopInfo model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load Remote Desktop : poco is null");
                return false;
            }
            if (model == null)
            {
                _logger.Error("Unable to load Remote Desktop : model is null");
                return false;
            }

            poco.FeatureAvailable = model.FeatureAvailable;

            poco.Enabled = model.Enabled;
            poco.NLAEnabled = model.NLAEnabled;
            poco.Port = model.Port;

            poco.ServiceRunning = model.ServiceRunning;

            return true;
        }

        #endregion Load (Model to Database)

        #region Extract (Database to Model)

        /// <summary>
        /// A null ref model is replaced by a new RemoteDesktopInfo, so callers can pass null and
        /// get a filled instance back. A null entity leaves the ref untouched and returns false.
        /// </summary>
        protected virtual bool ExtractModel(RemoteDesktopPoco poco, ref RemoteDesktopInfo model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load Remote Desktop : poco is null");
                return false;
            }
            if (model == null)
            {
                model = new RemoteDesktopInfo();
            }

            model.FeatureAvailable = poco.FeatureAvailable;

            model.Enabled = poco.Enabled;
            model.NLAEnabled = poco.NLAEnabled;
            model.Port = poco.Port;

            model.ServiceRunning = poco.ServiceRunning;

            return true;
        }

        #endregion Extract (Database to Model)

        #region Load (Model to Database)

        protected virtual bool LoadEntity(VncPoco poco, VncInfo model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load VNC : poco is null");
                return false;
            }
            if (model == null)
            {
                _logger.Error("Unable to load VNC : model is null");
                return false;
            }

            poco.FeatureAvailable = model.FeatureAvailable;
            poco.FeatureInstalled = model.FeatureInstalled;

            poco.Port = model.Port;

            poco.ServiceInstalled = model.ServiceInstalled;
            poco.ServiceRunning = model.ServiceRunning;

            // A blank or whitespace-only version such as "  " is stored as null, so the entity
            // holds either a non-blank string or null.
            poco.Version = !string.IsNullOrWhiteSpace(model.Version) ? model.Version : null;

            return true;
        }

        #endregion Load (Model to Database)

        #region Extract (Database to Model)

        /// <summary>
        /// Follows the same null rules as the Remote Desktop extract: a null entity returns false,
        /// and a null model is created.
        /// </summary>
        protected virtual bool ExtractModel(VncPoco poco, ref VncInfo model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load VNC : poco is null");
                return false;
            }
            if (model == null)
            {
                model = new VncInfo();
            }

            model.FeatureAvailable = poco.FeatureAvailable;
            model.FeatureInstalled = poco.FeatureInstalled;

            model.Port = poco.Port;

            model.ServiceInstalled = poco.ServiceInstalled;
            model.ServiceRunning = poco.ServiceRunning;
            // Only extraction copies ServiceEmbedded; the VNC LoadEntity leaves the entity's value
            // as it was.
            model.ServiceEmbedded = poco.ServiceEmbedded;

            model.Version = !string.IsNullOrWhiteSpace(poco.Version) ? poco.Version : null;

            return true;
        }

        #endregion Extract (Database to Model)

        #region Load (Model to Database)

        protected virtual bool LoadEntity(TeamViewerPoco poco, TeamViewerInfo model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load TeamViewer : poco is null");
                return false;
            }
            if (model == null)
            {
                _logger.Error("Unable to load TeamViewer : model is null");
                return false;
            }

            poco.FeatureAvailable = model.FeatureAvailable;

            // ClientId is normalized the same way as Version: whitespace becomes null.
            poco.ClientId = !string.IsNullOrWhiteSpace(model.ClientId) ? model.ClientId : null;

            poco.FeatureInstalled = model.FeatureInstalled;

            poco.ServiceInstalled = model.ServiceInstalled;
            poco.ServiceRunning = model.ServiceRunning;

            poco.Version = !string.IsNullOrWhiteSpace(model.Version) ? model.Version : null;

            return true;
        }

        #endregion Load (Model to Database)

        #region Extract (Database to Model)

        protected virtual bool ExtractModel(TeamViewerPoco poco, ref TeamViewerInfo model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load TeamViewer : poco is null");
                return false;
            }
            if (model == null)
            {
                model = new TeamViewerInfo();
            }

            model.FeatureAvailable = poco.FeatureAvailable;

            model.ClientId = !string.IsNullOrWhiteSpace(poco.ClientId) ? poco.ClientId : null;

            model.FeatureInstalled = poco.FeatureInstalled;

            model.ServiceInstalled = poco.ServiceInstalled;
            model.ServiceRunning = poco.ServiceRunning;

            model.Version = !string.IsNullOrWhiteSpace(poco.Version) ? poco.Version : null;

            return true;
        }

        #endregion Extract (Database to Model)

        #region Load (Model to Database)

        /// <summary>
        /// Follows the same validation as the other service loads. ServiceInstalled is not part of
        /// the Secure Shell mapping.
        /// </summary>
        protected virtual bool LoadEntity(SecureShellPoco poco, SecureShellInfo model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load Secure Shell : poco is null");
                return false;
            }
            if (model == null)
            {
                _logger.Error("Unable to load Secure Shell : model is null");
                return false;
            }

            poco.FeatureAvailable = model.FeatureAvailable;

            poco.FeatureInstalled = model.FeatureInstalled;

            poco.Port = model.Port;

            poco.ServiceRunning = model.ServiceRunning;

            poco.Version = !string.IsNullOrWhiteSpace(model.Version) ? model.Version : null;

            return true;
        }

        #endregion Load (Model to Database)

        #region Extract (Database to Model)

        protected virtual bool ExtractModel(SecureShellPoco poco, ref SecureShellInfo model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load Secure Shell : poco is null");
                return false;
            }
            if (model == null)
            {
                model = new SecureShellInfo();
            }

            model.FeatureAvailable = poco.FeatureAvailable;

            model.FeatureInstalled = poco.FeatureInstalled;

            model.Port = poco.Port;

            model.ServiceRunning = poco.ServiceRunning;

            model.Version = !string.IsNullOrWhiteSpace(poco.Version) ? poco.Version : null;

            return true;
        }

        #endregion Extract (Database to Model)

        #region GeneralConfiguration

        /// <summary>
        /// Reconciles the agent's single entity of type T with the model part. A null model removes
        /// any existing entity. A missing entity is created and added only if Load succeeds. An
        /// existing entity that fails to load is removed from the collection.
        /// </summary>
        protected bool LoadEntity<T, TU>(AgentPoco agent, TU model)
            where T : RemoteServicePoco, new()
            where TU : RemoteServiceInfo
        {
            var result = false;
            try
            {
                // The is-check also matches subclasses of T. SingleOrDefault throws when two
                // matching entities exist, and the catch below turns that into a logged warning
                // and a false result.
                var remote = agent.RemoteServices.Where(x => x is T).Cast<T>().SingleOrDefault();
                if (model == null)
                {
                    if (remote != null)
                        agent.RemoteServices.Remove(remote);
                }
                else if (remote == null)
                {
                    remote = new T();
                    if (Load(remote, model))
                        agent.RemoteServices.Add(remote);
                }
                else if (!Load(remote, model))
                    agent.RemoteServices.Remove(remote);

                // Reaching this line counts as success even when Load failed and the entity was
                // dropped; only an exception yields false.
                result = true;
            }
            catch (Exception ex)
            {
                _logger.Warn("Unable to load entity : " + typeof(T).Name, ex);
            }
            return result;
        }

        /// <summary>
        /// A null agent or model is logged and rejected before any service is touched.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agent, MyGeneralConfiguration.RemoteServicesModel model)
        {
            var result = true;

            if (agent == null)
            {
                _logger.Error("Unable to load remote services : agent is null");
                return false;
            }

            if (model == null)
            {
                _logger.Error("Unable to load remote services : model is null");
                return false;
            }

            // &= always evaluates its right side, so a failure in one service does not stop the
            // later ones. For example, an exception for VNC makes the result false, but TeamViewer
            // and Secure Shell are still applied.
            result &= LoadEntity<RemoteDesktopPoco, RemoteDesktopInfo>(agent, model.RemoteDesktop);
            result &= LoadEntity<VncPoco, VncInfo>(agent, model.VNC);
            result &= LoadEntity<TeamViewerPoco, TeamViewerInfo>(agent, model.TeamViewer);
            result &= LoadEntity<SecureShellPoco, SecureShellInfo>(agent, model.SecureShell);

            return result;
        }

        /// <summary>
        /// Unlike the load path, a null agent returns false here without logging.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agent, ref MyGeneralConfiguration.RemoteServicesModel model)
        {
            if (agent == null)
                return false;

            if (model == null)
                model = new MyGeneralConfiguration.RemoteServicesModel();

            var result = true;

            // FirstOrDefault is used rather than SingleOrDefault, so duplicate entities yield the
            // first one instead of throwing.
            var entityRemoteDesktop = agent.RemoteServices.FirstOrDefault(x => x is RemoteDesktopPoco) as RemoteDesktopPoco;
            RemoteDesktopInfo boxRemoteDesktop = null;
            // With no Remote Desktop entity, ExtractModel logs and returns false and the box stays
            // null. The result becomes false, but the model still receives a default
            // RemoteDesktopInfo on the next line.
            result &= ExtractModel(entityRemoteDesktop, ref boxRemoteDesktop);
            model.RemoteDesktop = boxRemoteDesktop ?? new RemoteDesktopInfo();

            var entityVnc = agent.RemoteServices.FirstOrDefault(x => x is VncPoco) as VncPoco;
            VncInfo boxVnc = null;
            result &= ExtractModel(entityVnc, ref boxVnc);
            model.VNC = boxVnc ?? new VncInfo();

            var entityTeamViewer = agent.RemoteServices.FirstOrDefault(x => x is TeamViewerPoco) as TeamViewerPoco;
            TeamViewerInfo boxTeamViewer = null;
            result &= ExtractModel(entityTeamViewer, ref boxTeamViewer);
            model.TeamViewer = boxTeamViewer ?? new TeamViewerInfo();

            var entitySecureShell = agent.RemoteServices.FirstOrDefault(x => x is SecureShellPoco) as SecureShellPoco;
            SecureShellInfo boxSecureShell = null;
            result &= ExtractModel(entitySecureShell, ref boxSecureShell);
            model.SecureShell = boxSecureShell ?? new SecureShellInfo();

            // False means at least one service had no entity; the model is still fully populated
            // with defaults in that case.
            return result;
        }

        #endregion GeneralConfiguration
    }
}
