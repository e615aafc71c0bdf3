/*
 * Brings the adapter to 2.30.8: VNC loads now always record the service as not embedded, and a
 * ProViewer service gets its own load and extract pair. The remote-services overloads handle five
 * service kinds, including ProViewer. Loading hands each sub-model to a generic LoadEntity
 * together with the agent. Extraction finds each service in agent.RemoteServices by type and maps
 * it with the matching ExtractModel. Both combine results with a non-short-circuit &, so every
 * service is processed even after an earlier failure.
 */
using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
using NHibernate;
using NHibernate.Criterion;
using System.Linq;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.Monitor;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.RemoteServices;
using Miletia.Web.Api.Models;
using Miletia.Web.Server.Administration;

namespace Miletia.Dao.Adapter.Manager
{
    public class ManagerAdapter_2_30_8 : ManagerAdapter_2_29_9
    {
        #region Constructor

        public ManagerAdapter_2_30_8() : this((DaoTransaction)null) { }

        public ManagerAdapter_2_30_8(DaoTransaction transaction)
            : base(transaction)
        {
            // This level's MinVersion replaces the one set by the 2.29.9 constructor.
            MinVersion = new System.Version(2, 30, 8);
            Parser = new WrapParserV1(this);
        }

        #endregion

        #region Load / Extract VNC

        /// <summary>
        /// The base chain still runs first. A model reporting ServiceEmbedded true therefore resets
        /// InstallTry to 0 in the 2.24.0 override before ServiceEmbedded is forced to false here.
        /// </summary>
        protected override bool LoadEntity(VncPoco poco, VncInfo model)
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
            if (!base.LoadEntity(poco, model))
            {
                return false;
            }

            poco.ServiceEmbedded = false;
            return true;
        }

        #endregion


        #region Load / Extract ProViewer (add FeatureAvailable, FeatureInstalled & Version)

        /// <summary>
        /// Calls no base overload. It copies the four flags directly and returns true whenever both
        /// arguments are non-null.
        /// </summary>
        protected virtual bool LoadEntity(ProViewerPoco poco, ProViewerInfo model)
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
            poco.ServiceInstalled = model.ServiceInstalled;
            poco.ServiceRunning = model.ServiceRunning;

            // A successful install clears the retry counter: FeatureInstalled true with
            // InstallTries 3 stores 0. While the feature is not installed, the counter is left
            // unchanged.
            if (poco.FeatureInstalled && poco.InstallTries > 0)
            {
                poco.InstallTries = 0;
            }

            // Blank or whitespace versions are stored as null, so only a non-blank version string
            // is kept.
            poco.Version = !string.IsNullOrWhiteSpace(model.Version) ? model.Version : null;
            return true;
        }

        /// <summary>
        /// Creates the model when it is null, so a caller can pass null and receive a filled
        /// instance. A null poco returns false and leaves model as passed.
        /// </summary>
        protected virtual bool ExtractModel(ProViewerPoco poco, ref ProViewerInfo model)
        {
            if (poco == null)
            {
                _logger.Error("Unable to load VNC : poco is null");
                return false;
            }
            if (model == null)
            {
                model = new ProViewerInfo();
            }

            model.FeatureAvailable = poco.FeatureAvailable;
            model.FeatureInstalled = poco.FeatureInstalled;
            model.ServiceInstalled = poco.ServiceInstalled;
            model.ServiceRunning = poco.ServiceRunning;

            // Applies the same blank-to-null rule as the load, so an empty stored version is never
            // handed out as an empty string.
            model.Version = !string.IsNullOrWhiteSpace(poco.Version) ? poco.Version : null;
            return true;
        }
        #endregion 

        #region Load / Extract Service Entities

        /// <summary>
        /// The agent and each sub-model go to the generic LoadEntity. A null sub-model such as
        /// model.VNC is passed through as it is.
        /// </summary>
        protected override bool LoadEntity(
            AgentPoco agent,
            RemoteServicesModel model
        )
        {
            bool res = true;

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

            // Using & instead of && evaluates all five loads. For example, a TeamViewer failure
            // still lets SecureShell and ProViewer load, while the overall result becomes false.
            return res
                & LoadEntity<RemoteDesktopPoco, RemoteDesktopInfo>(agent, model.RemoteDesktop)
                & LoadEntity<VncPoco, VncInfo>(agent, model.VNC)
                & LoadEntity<TeamViewerPoco, TeamViewerInfo>(agent, model.TeamViewer)
                & LoadEntity<SecureShellPoco, SecureShellInfo>(agent, model.SecureShell)
                & LoadEntity<ProViewerPoco, ProViewerInfo>(agent, model.ProViewer)
            ;
        }

        /// <summary>
        /// A null agent returns false without logging. A null model is replaced by a new one, so
        /// with a non-null agent the caller always gets an instance back.
        /// </summary>
        protected override bool ExtractModel(
            AgentPoco agent,
            ref RemoteServicesModel model
        )
        {
            if (agent == null)
            {
                return false;
            }
            if (model == null)
            {
                model = new RemoteServicesModel();
            }

            bool res = true;

            // FirstOrDefault takes the first entry of that type. When there is none, the poco is
            // null and that null is handed to the extract overload.
            RemoteDesktopPoco remoteDesktopPoco = agent.RemoteServices.FirstOrDefault(x => x is RemoteDesktopPoco) as RemoteDesktopPoco;
            RemoteDesktopInfo remoteDesktop = null;
            res = res & ExtractModel(remoteDesktopPoco, ref remoteDesktop);
            // The ?? fallback stores an empty info object when extraction left the local null, so
            // none of the five service properties is left null.
            model.RemoteDesktop = remoteDesktop ?? new RemoteDesktopInfo();

            VncPoco vncPoco = agent.RemoteServices.FirstOrDefault(x => x is VncPoco) as VncPoco;
            VncInfo vnc = null;
            res = res & ExtractModel(vncPoco, ref vnc);
            model.VNC = vnc ?? new VncInfo();

            TeamViewerPoco teamViewerPoco = agent.RemoteServices.FirstOrDefault(x => x is TeamViewerPoco) as TeamViewerPoco;
            TeamViewerInfo teamViewer = null;
            res = res & ExtractModel(teamViewerPoco, ref teamViewer);
            model.TeamViewer = teamViewer ?? new TeamViewerInfo();

            SecureShellPoco secureShellPoco = agent.RemoteServices.FirstOrDefault(x => x is SecureShellPoco) as SecureShellPoco;
            SecureShellInfo secureShell = null;
            res = res & ExtractModel(secureShellPoco, ref secureShell);
            model.SecureShell = secureShell ?? new SecureShellInfo();

            ProViewerPoco proViewerPoco = agent.RemoteServices.FirstOrDefault(x => x is ProViewerPoco) as ProViewerPoco;
            ProViewerInfo proViewer = null;
            // The ProViewer overload above returns false for a null poco. An agent without a
            // ProViewer entry therefore makes the whole result false, while ProViewer still gets
            // an empty ProViewerInfo.
            res = res & ExtractModel(proViewerPoco, ref proViewer);
            model.ProViewer = proViewer ?? new ProViewerInfo();

            return res;
        }
        #endregion
    }
}
