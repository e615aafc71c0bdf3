/*
 * Serves the manager's web endpoints for automatic agent and VNC updates: listing the devices in
 * each update state, turning automatic updating on or off, downloading the stored agent installer,
 * reporting whether too many updates failed, and accepting new installer files. The endpoints read
 * and write updater file records through a DaoContext built on the controller's transaction. They
 * also call the AgentUpdateEngine and VncDownloaderEngine singletons to change enabled and
 * downloading states. Settings refreshes on the async engine are deferred until the transaction
 * commits. Uploaded installer names are checked by a private helper before the engine stores them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Miletia.Common;
using Miletia.Common.Manager.CustomTask;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Dao;
using Miletia.Dao.Repository.File;
using Miletia.Manager.Queue;
using Miletia.Async.EventArgs;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// Every action here pairs OutputCache with Duration 0 and NoStore, so browsers and proxies
    /// never reuse an earlier answer about update states or files.
    /// </summary>
    public class AgentUpdateController : WebController
    {
        #region AgentUpdate
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [HttpGet]
        [Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
        public ActionResult GetDevicesForUpdateCategory(TaskEngineType feature, AgentUpdateCategory category)
        {
            // Return an error if the parameters are not valid
            if (!ModelState.IsValid)
                return new HttpStatusCodeResult (400);

            // The lookup only reads, so the request transaction is marked read-only.
            Transaction.IsReadOnly = true;

            IList<Int32> agentIds;
            // Each updater feature accepts its own set of categories; any other pairing, or any
            // other feature, is answered with 400.
            switch (feature)
            {
                case TaskEngineType.AgentWindowsUpdater:
                case TaskEngineType.AgentLinuxUpdater:
                    // Agent updaters accept Failed, InProgress and Ready, and reject NotInstalled.
                    if (category != AgentUpdateCategory.Failed && category != AgentUpdateCategory.InProgress && category != AgentUpdateCategory.Ready)
                    {
                        return new HttpStatusCodeResult (400);
                    }

                    var isWindows = feature == TaskEngineType.AgentWindowsUpdater;
                    // The target version is the one the engine currently holds for the chosen OS,
                    // so "Ready" or "Failed" is judged against that version.
                    agentIds = AgentUpdateChartHelper.GetAgentIdsForUpdateCategory(daoFactory, Transaction, LoggedUser,
                        isWindows ? OSFamily.OS_Windows : OSFamily.OS_Linux,
                        isWindows ? AgentUpdateEngine.Instance.WindowsVersion : AgentUpdateEngine.Instance.LinuxVersion, 
                        category);
                    break;
                case TaskEngineType.VncUpdater:
                    // VNC accepts NotInstalled instead of Ready.
                    if (category != AgentUpdateCategory.Failed && category != AgentUpdateCategory.InProgress && category != AgentUpdateCategory.NotInstalled)
                    {
                        return new HttpStatusCodeResult (400);
                    }
                    var lastVncVersion = VncDownloaderEngine.VersionNumber64bit;
                    // With no known 64-bit VNC version there is nothing to compare against, so the
                    // answer is an empty JSON array.
                    if (string.IsNullOrWhiteSpace(lastVncVersion))
                    {
                        agentIds = new List<int>();
                        break;
                    }
                    // Only the 64bit version are updatable
                    // The category InProgress are used to display device with Installed state and not updated
                    var daoRemoteServices = daoFactory.CreateDaoRemoteServices(Transaction);
                    // The two flags come from the category: Failed gives (true, true), InProgress
                    // gives (true, false), NotInstalled gives (false, false).
                    agentIds = daoRemoteServices.GetVncAgentIdsForUpdateStatus(LoggedUser, category != AgentUpdateCategory.NotInstalled, category == AgentUpdateCategory.Failed, lastVncVersion);
                    break;
                default:
                    return new HttpStatusCodeResult (400);
            }

            // AllowGet is required because MVC refuses JSON results on GET requests by default.
            return Json(agentIds, JsonRequestBehavior.AllowGet);
        }

        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [ValidateAntiForgeryToken]
        [HttpPost]
        [Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
        public void ToggleAutomaticUpdate(bool enabled, TaskEngineType feature)
        {
            // Only VNC sets the second name, so its two file records are switched together.
            string fileName = null, fileName64b = null;
            switch (feature)
            {
                case TaskEngineType.AgentWindowsUpdater:
                    fileName = "AgentWindowsUpdater";
                    break;
                case TaskEngineType.AgentLinuxUpdater:
                    fileName = "AgentLinuxUpdater";
                    break;
                case TaskEngineType.VncUpdater:
                    fileName = VncDownloaderEngine.VNCFileName64b;
                    fileName64b = VncDownloaderEngine.VNCFileName32b;
                    break;
            }

            // An unhandled feature leaves fileName null and ends here with the same error as a
            // missing record.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new LocalizedException("Options_AutomaticUpdates_NoUpdater");
            }
                
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var daoFile = context.Create<DaoFileEngine>();
                // Records are looked up by their unique name, the same key the download action
                // uses.
                var updater = daoFile.GetFromUniqueName(fileName);
                if (updater == null)
                {
                    throw new LocalizedException("Options_AutomaticUpdates_NoUpdater");
                }
                updater.Enabled = enabled;
                daoFile.Update(updater);
                
                // The second VNC record is switched in the same transaction as the first.
                if (!string.IsNullOrWhiteSpace(fileName64b))
                {
                    var updater64b = daoFile.GetFromUniqueName(fileName64b);
                    updater64b.Enabled = enabled;
                    daoFile.Update(updater64b);
                } 
                
                // After the file records change, the matching engine singleton updates its own
                // enabled state for that OS.
                switch (feature)
                {
                    case TaskEngineType.AgentWindowsUpdater:
                        // Toggle the state in database (compute the new state and update the URL)
                        AgentUpdateEngine.Instance.SwitchEnabledState(enabled, OSFamily.OS_Windows);
                        // Running the refresh from TransactionCommitted means the async engine
                        // reloads settings only once the change is committed; if the transaction
                        // does not commit, no refresh is sent.
                        context.Transaction.TransactionCommitted += () =>
                        {
                            _asyncEngine.RefreshAutoUpdateSettings(AutomaticUpdateType.WindowsAgent);
                        };
                        break;
                    case TaskEngineType.AgentLinuxUpdater:
                        AgentUpdateEngine.Instance.SwitchEnabledState(enabled, OSFamily.OS_Linux);
                        context.Transaction.TransactionCommitted += () =>
                        {
                            _asyncEngine.RefreshAutoUpdateSettings(AutomaticUpdateType.LinuxAgent);
                        };
                        break;
                    case TaskEngineType.VncUpdater:
                        // The VNC engine is switched with OS_Windows.
                        VncDownloaderEngine.Instance.SwitchEnabledState(enabled, OSFamily.OS_Windows);
                        context.Transaction.TransactionCommitted += () =>
                        {
                            _asyncEngine.RefreshAutoUpdateSettings(AutomaticUpdateType.VncUpdate);
                        };
                        break;
                }
            }
        }

        /// <summary>
        /// Download the installer of the automatic agent update
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "resources_right")]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public ActionResult DownloadAutomaticUpdate(TaskEngineType feature)
        {
            string fileName = null;
            ActionResult fileToDownload = null;

            // Only the two agent updaters can be downloaded; VNC and any other feature fall
            // through to the error below.
            switch (feature)
            {
                case TaskEngineType.AgentWindowsUpdater:
                    fileName = "AgentWindowsUpdater";
                    break;
                case TaskEngineType.AgentLinuxUpdater:
                    fileName = "AgentLinuxUpdater";
                    break;
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new LocalizedException("Options_AutomaticUpdates_NoUpdater");
            }

            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var daoFile = context.Create<DaoFileEngine>();
                var updater = daoFile.GetFromUniqueName(fileName);
                if (updater == null)
                {
                    throw new LocalizedException("Options_AutomaticUpdates_NoUpdater");
                }

                // The file sits under the site root in the engine's folder, named unique name plus
                // extension, for example "AgentWindowsUpdater.exe".
                var filePath = Path.Combine(Path.Combine(new DirectoryInfo(HttpContext.Server.MapPath("/")).FullName, AgentUpdateEngine.FolderName), updater.UniqueFileName + updater.Type);
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists)
                {
                    // The download name is product name, unique name and version joined by
                    // underscores, plus the extension; FileInfo.Name keeps only the last path
                    // segment of that string.
                    fileToDownload = File(filePath, "application/octet-stream", new FileInfo(OemConfiguration.ProductName + "_" + updater.UniqueFileName + "_" + updater.FileVersion + updater.Type).Name);
                }    
            }
            
            // If the record exists but the file is not on disk, fileToDownload is still null when
            // it is returned.
            return fileToDownload;
        }

        /// <summary>
        /// Return true if too many updates failed
        /// </summary>
        /// <returns></returns>
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [HttpGet]
        [Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
        public JsonResult AutomaticUpdateFailing()
        {
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                // The check only reads, so the context is set read-only before the engine queries
                // it.
                context.ReadOnly = true;

                return new JsonNetResult(AgentUpdateEngine.Instance.CheckIfTooManyUpdateFailed(context), Formatting.None);
            }
        }
        #endregion

        #region update files
        /// <summary>
        /// Checks run in order and the first failure throws: a blank name, a name without the
        /// product name (case-insensitive), a name with no version number, then a wrong extension.
        /// The version is returned only if every check passes.
        /// </summary>
        private Version CheckFileEngineNameAndReturnFileVersion(string filename, string extensionExpected)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new LocalizedException("Options_AutomaticUpdates_WrongFileName");
            }
            if (!filename.ToLower().Contains(OemConfiguration.ProductName.ToLower()))
            {
                throw new LocalizedException("Options_AutomaticUpdates_WrongFileName");
            }
            var fileVersion = Utils.ExtractVersionNumber(filename);
            if(fileVersion == null)
            {
                throw new LocalizedException("Options_AutomaticUpdates_WrongVersion");
            }
            // Path.GetExtension keeps the original case, so a name ending in ".EXE" fails against
            // ".exe".
            if (Path.GetExtension(filename) != extensionExpected)
            {
                throw new LocalizedException("Options_AutomaticUpdates_WrongExtension");
            }

            return fileVersion;
        }

        [HttpPost]
        [Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
        [ValidateAntiForgeryToken]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public JsonResult SaveFileEngineForWindowsAgentUpdate(string filename, long size = 0, string guid = null)
        {
            return SaveFileEngineForAgentUpdate(OSFamily.OS_Windows, filename, size);
        }

        /// <summary>
        /// The OS picks the expected extension and the unique record name,
        /// ".exe"/AgentWindowsUpdater or ".deb"/AgentLinuxUpdater. The uploaded name must pass
        /// validation before the engine registers the file, and a null return from the engine
        /// becomes an error.
        /// </summary>
        private JsonResult SaveFileEngineForAgentUpdate(OSFamily osFamily, string filename, long size = 0)
        {
            int sessionsId = 0;
            var serverPath = HttpContext.Server.MapPath("/");

            string fileType;
            string uniqueFileName;
            switch (osFamily)
            {
                case OSFamily.OS_Windows:
                    fileType = ".exe";
                    uniqueFileName = "AgentWindowsUpdater";
                    break;
                case OSFamily.OS_Linux:
                    fileType = ".deb";
                    uniqueFileName = "AgentLinuxUpdater";
                    break;

                default:
                    throw new LocalizedException("Options_AutomaticUpdates_File_Failed");

            }
            var filenameVersion = CheckFileEngineNameAndReturnFileVersion(filename, fileType);

            object result = null;
            using(var context = DaoContext.Create(daoFactory, Transaction))
            { 
                // The version goes to the engine as text, so a parsed 1.2.3 is passed as "1.2.3".
                var fileEngineAdded = AgentUpdateEngine.Instance.SetNewFileFromOptionsMenu(context, serverPath, osFamily , filenameVersion.ToString(), size);
                if (fileEngineAdded == null)
                {
                    throw new LocalizedException("Options_AutomaticUpdates_File_Failed");
                }
                // create an object describing the result of the upload
                result = new
                {
                    id = fileEngineAdded?.Guid,
                    filename = uniqueFileName + fileType,
                    size = size,
                    type = sessionsId
                };
                
            }
            // DenyGet matches the POST-only attribute on both public wrappers.
            return Json(result, JsonRequestBehavior.DenyGet);
        }

        [HttpPost]
        [Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
        [ValidateAntiForgeryToken]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public JsonResult SaveFileEngineForLinuxAgentUpdate(string filename, long size = 0, string guid = null)
        {
            return SaveFileEngineForAgentUpdate(OSFamily.OS_Linux, filename, size);
        }

        /// <summary>
        /// Upload file when it's packaged by Miletia Callback
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="filename">Unique name of the package</param>
        ///
        [HttpPost]
        [Authorize(Roles = RoleAuthorization.ManagerManageOrFileTransfer)]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public void UploadAgentUpdateFile(Guid guid, string filename)
        {
            // An empty Guid skips all processing, and the request returns with no error.
            if(guid != Guid.Empty)
            {
                // Holding lockVar stops calls that share it from writing files or switching
                // downloading state at the same time.
                lock (lockVar)
                {
                    var downloadingStateHaveToBeProcessed = false;
                    Logger.GetLogger(this).Debug("Process upload is called.");
                    var context = ControllerContext.HttpContext;
                    var directory = Path.Combine(new DirectoryInfo(context.Server.MapPath("/")).FullName, AgentUpdateEngine.FolderName);
                    foreach (var fileName in context.Request.Files.AllKeys)
                    {
                        var postedFile = context.Request.Files[fileName];

                        // The results are ORed across all posted files, so one file that reports
                        // its downloading state needs processing is enough to clear that state
                        // below.
                        downloadingStateHaveToBeProcessed |= ProcessFileEngineHttpUpload(postedFile.InputStream, guid, filename, directory, true);
                    }

                    if (downloadingStateHaveToBeProcessed)
                    {
                        // The OS is chosen by the request's filename parameter: a case-insensitive
                        // ".exe" means Windows, and any other extension means Linux.
                        if (Path.GetExtension(filename).ToLower() == ".exe")
                        {
                            AgentUpdateEngine.Instance.SwitchDownloadingState(false, OSFamily.OS_Windows);
                        }
                        else
                        {
                            AgentUpdateEngine.Instance.SwitchDownloadingState(false, OSFamily.OS_Linux);
                        }
                    }                    
                }              
            }
        }

        #endregion
    }

    #region json class
    /// <summary>
    /// Plain data object for one automatic-update feature: its versions, enabled flag, identifier,
    /// chart data, feature type and failed device count.
    /// </summary>
    public class UpdateFileJson
    {
        public string FormTitle { get; set; }

        public string UpdateVersion { get; set; }

        public string UpdateVersion64B { get; set; }

        /// <summary>
        /// Used for VNC. Empty for Windows Agent 
        /// </summary>
        public string UpdateVersion32B { get; set; }

        public bool Enabled { get; set; }

        public string UpdateIdentifier { get; set; }

        public ChartDataJson ChartData { get; set; }

        public TaskEngineType AutomaticUpdateFeatures { get; set; }
        public int FailedDevicesCount { get; set; }
    }
    #endregion
}
