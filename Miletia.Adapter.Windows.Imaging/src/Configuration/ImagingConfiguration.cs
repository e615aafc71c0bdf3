/*
 * Holds the settings for an imaging job (server access, image location, mode, license hints and
 * the target's network settings) and writes them to an XML file with an imaging root and update,
 * license and network sections. The path constructor deletes any file already at that path, then
 * loads a document through XmlHelper. If that document's root is imaging, it copies each section's
 * attributes into the properties through the static Set*Configuration helpers. The model
 * constructor runs that first, overwrites the properties from an ImagingModel and a
 * NetworkInterfaceModel, and composes Url last. SaveXmlFile builds the element tree from the
 * current properties into the document kept from construction and saves it, while GetImagingModel
 * maps the server fields back into an ImagingModel.
 */
using System;
using System.IO;
using System.Xml;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Imaging;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Windows.Imaging.Configuration
{
    public class ImagingConfiguration
    {
        #region Constants
        /// <summary>
        /// Element and attribute names. All are lowercase because every lookup lowercases the
        /// incoming name before comparing, which makes matching case-insensitive; SaveXmlFile uses
        /// the same strings as element names.
        /// </summary>
        private const string XML_ROOT = "imaging";
        private const string XML_UPDATE = "update";
        private const string XML_LICENSE = "license";
        private const string XML_NETWORK = "network";
        private const string XML_UPDATE_NAME = "name";
        private const string XML_UPDATE_URL = "url";
        private const string XML_UPDATE_HOST = "host";
        private const string XML_UPDATE_PORT = "port";
        private const string XML_UPDATE_LOGIN = "login";
        private const string XML_UPDATE_PASSWORD = "password";
        private const string XML_UPDATE_IMAGEPATH = "imagepath";
        private const string XML_UPDATE_OS = "os";
        private const string XML_UPDATE_SOURCE = "source";
        private const string XML_UPDATE_MODE = "mode";
        private const string XML_UPDATE_STATUS = "status";
        private const string XML_UPDATE_STATUS_MSG = "status_msg";
        private const string XML_LICENSE_MANUFACTURER = "manufacturer";
        private const string XML_LICENSE_OSTYPE = "ostype";
        private const string XML_NETWORK_HOSTNAME = "hostname";
        private const string XML_NETWORK_DOMAIN = "domain";
        private const string XML_NETWORK_INTERFACE = "interface";
        private const string XML_NETWORK_MAC = "macaddress";
        private const string XML_NETWORK_DHCP = "dhcp";
        private const string XML_NETWORK_DNS = "dns";
        private const string XML_NETWORK_GATEWAY = "gateway";
        private const string XML_NETWORK_IP = "ip";
        private const string XML_NETWORK_NETMASK = "netmask";
        #endregion

        /// <summary>
        /// Target path, used for the delete-and-load in the constructor and as the save location in
        /// SaveXmlFile.
        /// </summary>
        private readonly string imagingConfigurationFile;
        /// <summary>
        /// Document produced by the load in the constructor and reused by SaveXmlFile, so the new
        /// tree is appended to whatever that load returned; readonly, so it is never replaced after
        /// construction.
        /// </summary>
        private readonly XmlDocument xmlDocument;

        /// <summary>
        /// Each property is written as one child element of a section when saving and read from one
        /// attribute of that section when loading; anything never assigned keeps its default (null
        /// string, 0, false, or the enum's zero value).
        /// </summary>
        public string ImageName { get; set; }
        /// <summary>
        /// The private setter means only the model constructor and SetUpdateConfiguration assign
        /// Url.
        /// </summary>
        public string Url { get; private set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string ImagePath { get; set; }
        public string Os { get; set; }
        public SourceType SourceType { get; set; }
        public ImageMode Mode { get; set; }
        public string Status { get; set; }
        public string StatusMessage { get; set; }
        public string Manufacturer { get; set; }
        public string OsType { get; set; }
        public string Hostname { get; set; }
        public string Domain { get; set; }
        public string Interface { get; set; }
        public string MacAddress { get; set; }
        public bool Dhcp { get; set; }
        public string DnsAddress { get; set; }
        public string Gateway { get; set; }
        public string Ip { get; set; }
        public string Netmask { get; set; }


        /// <summary>
        /// Deletes any existing file first, then loads the document. When the result is null, has
        /// no root, or has a root not named imaging (compared lowercased), it returns with every
        /// property at its default and the document kept for SaveXmlFile.
        /// </summary>
        public ImagingConfiguration(string imagingConfigurationFile)
        {
            this.imagingConfigurationFile = imagingConfigurationFile;

            Logger.GetLogger(this).Debug("Test if imaging configuration file already exists.");
            // The existence check decides which debug message is logged; the delete runs whenever
            // a file is present.
            if (File.Exists(imagingConfigurationFile))
            {
                Logger.GetLogger(this).Debug("The imaging.xml file already exists, delete it.");
                File.Delete(imagingConfigurationFile);
            }
            else
            {
                Logger.GetLogger(this).Debug("The imaging.xml file doesn't exists.");
            }
            // The load runs after the delete, against a path that no longer holds the old file;
            // the null check below covers a null result.
            xmlDocument = XmlHelper.LoadXmlDocument(imagingConfigurationFile);

            if (xmlDocument == null || xmlDocument.DocumentElement == null || xmlDocument.DocumentElement.Name.ToLower() != XML_ROOT)
            {
                return;
            }

            // Each top-level child is dispatched by lowercased name. Unknown names, text and
            // comment nodes fall through the switch untouched, and a repeated section is applied
            // again, with its attributes overwriting earlier values.
            foreach (XmlNode node in xmlDocument.DocumentElement.ChildNodes)
            {
                switch (node.Name.ToLower())
                {
                    case XML_UPDATE:
                        SetUpdateConfiguration(this, node);
                        break;
                    case XML_LICENSE:
                        SetLicenseConfiguration(this, node);
                        break;
                    case XML_NETWORK:
                        SetNetworkConfiguration(this, node);
                        break;
                }
            }
        }

        /// <summary>
        /// Starts from the path constructor, so the file is deleted and any loaded values are
        /// applied first, then overwritten here from the models. Both model and network must be
        /// non-null, because their members are read directly.
        /// </summary>
        public ImagingConfiguration(string imagingConfigurationFile, ImagingModel model, NetworkInterfaceModel network)
            : this(imagingConfigurationFile)
        {
            this.Host = model.ServerUrl;
            // TryParse leaves port at 0 on failure, and 0 maps to 21. ServerPort "2121" gives
            // 2121, while "", null or "abc" give 21, and an explicit "0" also gives 21.
            var port = 0;
            int.TryParse(model.ServerPort, out port);
            this.Port = port == 0 ? 21 : port;
            this.Login = model.ServerLogin;
            this.Password = model.ServerPassword;
            this.Mode = model.ImageMode;

            this.ImageName = model.ImageName;
            this.ImagePath = model.ServerPath;

            this.Dhcp = network.Dhcp;
            // With DHCP on, Gateway, Ip and Netmask are not copied and keep whatever the path
            // constructor left, which is null unless a loaded network section set them.
            if (!this.Dhcp)
            {
                this.Gateway = network.Gateway;
                this.Ip = network.IpAddress;
                this.Netmask = network.Netmask;
            }
            this.DnsAddress = network.Dns;
            // A null domain becomes an empty string; the other network strings are copied as
            // given, null included.
            this.Domain = network.Domain ?? string.Empty;
            this.Hostname = network.Hostname;
            // Interface and Manufacturer are fixed values, and the update and license fields below
            // are reset to empty or UNKNOWN regardless of what was loaded.
            this.Interface = "eth0";
            this.MacAddress = network.MacAddress;
            this.Manufacturer = "hp";
            this.Os = string.Empty;
            this.OsType = string.Empty;
            this.SourceType = SourceType.UNKNOWN;
            this.Status = string.Empty;
            this.StatusMessage = string.Empty;
            this.Url = string.Format("ftp://{0}:{1}@{2}:{3}/{4}/{5}", this.Login, this.Password, this.Host, this.Port, this.ImagePath, this.ImageName);
            Logger.GetLogger(this).Debug("New ImagingConfiguration created");
        }

        /// <summary>
        /// Maps only the server fields. ServerUrl receives the composed Url rather than Host, and
        /// ServerPort is the decimal text of Port, so 21 becomes "21"; mode and image name are not
        /// copied.
        /// </summary>
        public IModel GetImagingModel()
        {
            return new ImagingModel()
            {
                ServerLogin = this.Login,
                ServerPassword = this.Password,
                ServerPort = this.Port.ToString(),
                ServerUrl = this.Url,
                ServerPath = this.ImagePath
            };
        }

        /// <summary>
        /// Builds an imaging root holding the update, license and network sections, each field a
        /// child element whose text is the property value, then writes it to disk. It does nothing
        /// when the document already has an imaging root. On an instance whose load produced no
        /// such root, only the first call writes; after it the root exists, so later calls return
        /// early.
        /// </summary>
        public void SaveXmlFile()
        {
            Logger.GetLogger(this).Debug("Create xml file");
            if (xmlDocument.DocumentElement != null && xmlDocument.DocumentElement.Name.ToLower() == XML_ROOT)
            {
                return;
            }

            # region BuildXmlDocument
            XmlElement imagingNode = xmlDocument.CreateElement(XML_ROOT);

            # region Update
            XmlElement updateNode = xmlDocument.CreateElement(XML_UPDATE);

            XmlElement node = xmlDocument.CreateElement(XML_UPDATE_NAME);
            node.AppendChild(xmlDocument.CreateTextNode(ImageName));
            updateNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_UPDATE_URL);
            node.AppendChild(xmlDocument.CreateTextNode(Url));
            updateNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_UPDATE_HOST);
            node.AppendChild(xmlDocument.CreateTextNode(Host));
            updateNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_UPDATE_PORT);
            node.AppendChild(xmlDocument.CreateTextNode(Port.ToString()));
            updateNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_UPDATE_LOGIN);
            node.AppendChild(xmlDocument.CreateTextNode(Login));
            updateNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_UPDATE_PASSWORD);
            node.AppendChild(xmlDocument.CreateTextNode(Password));
            updateNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_UPDATE_IMAGEPATH);
            node.AppendChild(xmlDocument.CreateTextNode(ImagePath));
            updateNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_UPDATE_OS);
            node.AppendChild(xmlDocument.CreateTextNode(Os));
            updateNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_UPDATE_SOURCE);
            // Enum values and Dhcp are written lowercased: SourceType.FTP becomes ftp,
            // ImageMode.BACKUP becomes backup, and Dhcp true becomes true.
            node.AppendChild(xmlDocument.CreateTextNode(SourceType.ToString().ToLower()));
            updateNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_UPDATE_MODE);
            node.AppendChild(xmlDocument.CreateTextNode(Mode.ToString().ToLower()));
            updateNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_UPDATE_STATUS);
            node.AppendChild(xmlDocument.CreateTextNode(Status));
            updateNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_UPDATE_STATUS_MSG);
            node.AppendChild(xmlDocument.CreateTextNode(StatusMessage));
            updateNode.AppendChild(node);

            imagingNode.AppendChild(updateNode);
            #endregion

            # region License
            XmlElement licenseNode = xmlDocument.CreateElement(XML_LICENSE);

            node = xmlDocument.CreateElement(XML_LICENSE_MANUFACTURER);
            node.AppendChild(xmlDocument.CreateTextNode(Manufacturer));
            licenseNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_LICENSE_OSTYPE);
            node.AppendChild(xmlDocument.CreateTextNode(OsType));
            licenseNode.AppendChild(node);

            imagingNode.AppendChild(licenseNode);
            #endregion

            # region Network
            XmlElement networkNode = xmlDocument.CreateElement(XML_NETWORK);

            node = xmlDocument.CreateElement(XML_NETWORK_HOSTNAME);
            node.AppendChild(xmlDocument.CreateTextNode(Hostname));
            networkNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_NETWORK_DOMAIN);
            node.AppendChild(xmlDocument.CreateTextNode(Domain));
            networkNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_NETWORK_INTERFACE);
            node.AppendChild(xmlDocument.CreateTextNode(Interface));
            networkNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_NETWORK_MAC);
            node.AppendChild(xmlDocument.CreateTextNode(MacAddress));
            networkNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_NETWORK_DHCP);
            node.AppendChild(xmlDocument.CreateTextNode(Dhcp.ToString().ToLower()));
            networkNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_NETWORK_DNS);
            node.AppendChild(xmlDocument.CreateTextNode(DnsAddress));
            networkNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_NETWORK_GATEWAY);
            node.AppendChild(xmlDocument.CreateTextNode(Gateway));
            networkNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_NETWORK_IP);
            node.AppendChild(xmlDocument.CreateTextNode(Ip));
            networkNode.AppendChild(node);

            node = xmlDocument.CreateElement(XML_NETWORK_NETMASK);
            node.AppendChild(xmlDocument.CreateTextNode(Netmask));
            networkNode.AppendChild(node);

            imagingNode.AppendChild(networkNode);
            #endregion

            // The root is attached only after all sections are built, making it the document
            // element that the early-return check tests on later calls.
            xmlDocument.AppendChild(imagingNode);
            #endregion

            // Creates the parent directory and an empty file when they are missing; Save then
            // writes over the file, replacing any earlier content.
            if (!File.Exists(imagingConfigurationFile))
            {
                var info = new FileInfo(imagingConfigurationFile);
                if (!Directory.Exists(info.DirectoryName))
                {
                    info.Directory.Create();
                }
                // Close releases the handle returned by Create so that Save can open the file.
                info.Create().Close();
            }

            xmlDocument.Save(imagingConfigurationFile);
            Logger.GetLogger(this).Info("Save imaging.xml");
        }

        /// <summary>
        /// Reads the attributes of an update node, not its child elements, matching names
        /// lowercased and skipping unknown ones. It returns early when the node has no attribute
        /// collection, as with text or comment nodes.
        /// </summary>
        private static void SetUpdateConfiguration(ImagingConfiguration configuration, XmlNode node)
        {
            Logger.GetLogger().Debug("SetUpdateConfiguration");
            if (node.Attributes == null)
            {
                return;
            }

            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name.ToLower())
                {
                    case XML_UPDATE_NAME:
                        configuration.ImageName = attribute.Value;
                        break;
                    case XML_UPDATE_URL:
                        configuration.Url = attribute.Value;
                        break;
                    case XML_UPDATE_HOST:
                        configuration.Host = attribute.Value;
                        break;
                    case XML_UPDATE_PORT:
                        // Convert.ToInt32 turns "8021" into 8021 but throws FormatException for
                        // non-numeric text and OverflowException beyond the int range, and the
                        // exception propagates out of the constructor.
                        configuration.Port = Convert.ToInt32(attribute.Value);
                        break;
                    case XML_UPDATE_LOGIN:
                        configuration.Login = attribute.Value;
                        break;
                    case XML_UPDATE_PASSWORD:
                        configuration.Password = attribute.Value;
                        break;
                    case XML_UPDATE_IMAGEPATH:
                        configuration.ImagePath = attribute.Value;
                        break;
                    case XML_UPDATE_OS:
                        configuration.Os = attribute.Value;
                        break;
                    case XML_UPDATE_SOURCE:
                        // Source and mode go through the converters below, which compare
                        // case-sensitively against the enum names.
                        configuration.SourceType = ConvertStringToSourceType(attribute.Value);
                        break;
                    case XML_UPDATE_MODE:
                        configuration.Mode = ConvertStringToImageMode(attribute.Value);
                        break;
                    case XML_UPDATE_STATUS:
                        configuration.Status = attribute.Value;
                        break;
                    case XML_UPDATE_STATUS_MSG:
                        configuration.StatusMessage = attribute.Value;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Same attribute-driven pattern as SetUpdateConfiguration, applied to the license
        /// section's two attributes.
        /// </summary>
        private static void SetLicenseConfiguration(ImagingConfiguration configuration, XmlNode node)
        {
            Logger.GetLogger().Debug("SetLicenseConfiguration");
            if (node.Attributes == null)
            {
                return;
            }

            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name.ToLower())
                {
                    case XML_LICENSE_MANUFACTURER:
                        configuration.Manufacturer = attribute.Value;
                        break;
                    case XML_LICENSE_OSTYPE:
                        configuration.OsType = attribute.Value;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Same attribute-driven pattern for the network section; values are copied as raw strings
        /// with no format checks, except Dhcp.
        /// </summary>
        private static void SetNetworkConfiguration(ImagingConfiguration configuration, XmlNode node)
        {
            Logger.GetLogger().Debug("SetNetworkConfiguration");
            if (node.Attributes == null)
            {
                return;
            }

            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name.ToLower())
                {
                    case XML_NETWORK_HOSTNAME:
                        configuration.Hostname = attribute.Value;
                        break;
                    case XML_NETWORK_DOMAIN:
                        configuration.Domain = attribute.Value;
                        break;
                    case XML_NETWORK_INTERFACE:
                        configuration.Interface = attribute.Value;
                        break;
                    case XML_NETWORK_MAC:
                        configuration.MacAddress = attribute.Value;
                        break;
                    case XML_NETWORK_DHCP:
                        // Convert.ToBoolean accepts true or false in any letter case and throws
                        // FormatException for other text such as yes or 1.
                        configuration.Dhcp = Convert.ToBoolean(attribute.Value);
                        break;
                    case XML_NETWORK_DNS:
                        configuration.DnsAddress = attribute.Value;
                        break;
                    case XML_NETWORK_GATEWAY:
                        configuration.Gateway = attribute.Value;
                        break;
                    case XML_NETWORK_IP:
                        configuration.Ip = attribute.Value;
                        break;
                    case XML_NETWORK_NETMASK:
                        configuration.Netmask = attribute.Value;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison with the enum name: "FTP" gives FTP, while
        /// "ftp", "Ftp" or any other text gives UNKNOWN.
        /// </summary>
        private static SourceType ConvertStringToSourceType(string source)
        {
            var sourceType = SourceType.UNKNOWN;
            if (source == SourceType.FTP.ToString())
            {
                sourceType = SourceType.FTP;
            }
            return sourceType;
        }

        /// <summary>
        /// RESTORE is the fallback for anything that is not exactly "BACKUP" or "VERIFY", so
        /// "backup" or "Verify" yield RESTORE.
        /// </summary>
        private static ImageMode ConvertStringToImageMode(string mode)
        {
            var imageMode = ImageMode.RESTORE;
            if (mode == ImageMode.BACKUP.ToString())
            {
                imageMode = ImageMode.BACKUP;
            }
            else if (mode == ImageMode.VERIFY.ToString())
            {
                imageMode = ImageMode.VERIFY;
            }
            return imageMode;
        }
    }
}
