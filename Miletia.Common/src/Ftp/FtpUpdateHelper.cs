/*
 * Checks an update manifest on an FTP server. CheckUpdate downloads an XML file through the
 * injected IFtpRequest, and GetVersion reads its Imaging, Profil and Agent entries into version
 * and path properties. CheckUpdate then compares those versions with the agent's installed image
 * and profile versions and with the calling assembly's version. CheckUpdate only ever sets the
 * update flags and never clears them, so flags raised by an earlier call on the same instance stay
 * raised. The last error, whether from the download or from a no-update result, is kept in
 * _modelError and read back through GetError.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Models;

namespace Miletia.Common.Ftp
{
    public class FtpUpdateHelper
    {
        /// <summary>
        /// Null when the parameterless constructor is used; CheckUpdate then skips all work and
        /// returns false.
        /// </summary>
        private readonly IFtpRequest _ftpRequest;
        /// <summary>
        /// Set by the download call's out parameter, and replaced by a "No update available" error
        /// when every version is current.
        /// </summary>
        private IModelError _modelError;

        public Version imagingVersion { get; private set; }

        public string ImagingVersionString
        {
            // Throws if read before a successful GetVersion, because imagingVersion is still null
            // at that point.
            get { return imagingVersion.ToString(); }
        }

        public string imagingPath { get; private set; }

        public Version profilVersion { get; private set; }

        public string ProfilVersionString
        {
            get { return profilVersion.ToString(); }
        }

        public string profilPath { get; private set; }

        public Version agentVersion { get; private set; }

        public string agentPath { get; set; }

        public bool ImagingUpdateAvailable { get; private set; }

        public bool ProfilUpdateAvailable { get; private set; }

        public bool AgentUpdateAvailable { get; set; }

        #region Constructeur

        public FtpUpdateHelper()
        {
            ImagingUpdateAvailable = false;
            ProfilUpdateAvailable = false;
        }

        public FtpUpdateHelper(IFtpRequest ftpRequest) : this()
        {
            _ftpRequest = ftpRequest;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true only when the manifest was parsed and at least one of the three versions is
        /// newer. A missing file, a parse failure or an exception gives false. Example: an
        /// installed image version of 1.2 against a manifest version of 1.3 sets
        /// ImagingUpdateAvailable and returns true.
        /// </summary>
        public bool CheckUpdate(AgentInfo agentInfo, string path, string file)
        {
            this.LogInfo("Begin CheckUpdate()");
            var result = false;
            if (_ftpRequest != null)
            {
                try
                {
                    this.LogDebug("Get file from ftp server");
                    using (var stream = _ftpRequest.DownloadFileToStream(path, file, out _modelError))
                    {
                        if (stream != null)
                        {
                            if (GetVersion(stream))
                            {
                                this.LogDebug("Ftp Image Version : {0}", imagingVersion);
                                if (agentInfo.ImageVersion < imagingVersion)
                                    ImagingUpdateAvailable = true;

                                this.LogDebug("Ftp Profil Version : {0}", profilVersion);
                                if (agentInfo.ProfilVersion < profilVersion)
                                    ProfilUpdateAvailable = true;

                                this.LogDebug("Ftp Agent Version : {0}", agentVersion);
                                // GetCallingAssembly gives the assembly of the method that called
                                // CheckUpdate, so the agent version compared here is the caller's
                                // and not this library's.
                                if (Assembly.GetCallingAssembly().GetName().Version < agentVersion)
                                    AgentUpdateAvailable = true;


                                if (ImagingUpdateAvailable | ProfilUpdateAvailable | AgentUpdateAvailable)
                                {
                                    result = true;
                                }
                                else
                                {
                                    _modelError = new ModelError
                                    {
                                        MessageNumber = 4210691,
                                        Message = "No update available"
                                    };
                                    this.LogDebug(_modelError.Message);
                                }
                            }
                        }
                        else
                            this.LogWarn("File not found on the FTP");
                    }
                }
                catch(Exception ex)
                {
                    // Any exception is logged and reported as false, including one thrown while
                    // disposing the stream.
                    this.LogError(ex);
                    result = false;
                }
            }

            this.LogDebug("End CheckUpdate()");
            return result;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Expects a root Info element with Imaging, Profil and Agent children, each holding
        /// Version and Path elements. A missing element or an unparsable version raises an
        /// exception that is caught, so the result is false, and properties set before the failure
        /// keep their new values.
        /// </summary>
        private bool GetVersion(Stream stream)
        {
            this.LogDebug("Begin GetVersion(Stream stream)");
            var versionsRead = false;

            try
            {
                if (stream != null)
                {

                    // DTDs are prohibited and no resolver is set, so the manifest cannot pull in
                    // external entities or documents.
                    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    var document = new XPathDocument(XmlReader.Create(stream, settings));
                    var navigator = document.CreateNavigator();

                    // Only the first matching Imaging node is read; any later duplicates are
                    // ignored, and the same holds for Profil and Agent.
                    var nodes = navigator.Select("Info/Imaging");
                    nodes.MoveNext();
                    imagingVersion = new Version(nodes.Current.SelectSingleNode("Version").Value);
                    imagingPath = nodes.Current.SelectSingleNode("Path").Value;

                    nodes = navigator.Select("Info/Profil");
                    nodes.MoveNext();
                    profilVersion = new Version(nodes.Current.SelectSingleNode("Version").Value);
                    profilPath = nodes.Current.SelectSingleNode("Path").Value;

                    nodes = navigator.Select("Info/Agent");
                    nodes.MoveNext();
                    agentVersion = new Version(nodes.Current.SelectSingleNode("Version").Value);
                    agentPath = nodes.Current.SelectSingleNode("Path").Value;

                    versionsRead = true;
                }
                else
                    this.LogWarn("stream is null");
            }
            catch (Exception ex)
            {
                this.LogError(ex);
            }

            this.LogDebug("End GetVersion(Stream stream)");
            return versionsRead;
        }

        public string Message { get; set; }

        /// <summary>
        /// Returns the error left by the last CheckUpdate, or null if none was set.
        /// </summary>
        public IModelError GetError()
        {
            return _modelError;
        }

        #endregion

    }
}
