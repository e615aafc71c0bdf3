/*
 * Declares configuration keys for direct-transfer speed limits, both global and per transfer, and
 * for P2P status and port, and gives ConfigurationBase a default value for each key through the
 * DefaultConfiguration override.
 */
using System.Collections.Generic;
using Miletia.BaseConfiguration;

namespace Miletia.FileTransfer.Configuration
{
    public class ConfigurationFileTransfer : ConfigurationBase
    {
        #region Constants

        /// <summary>
        /// DownloadProvider reads the global download limit by this same literal string, so
        /// renaming the value breaks that lookup.
        /// </summary>
        public const string DIRECT_GLOBAL_SPEED_UPLOAD_LIMIT = "FileTransfer.Direct.Global.Speed.UploadLimit";
        public const string DIRECT_GLOBAL_SPEED_DOWNLOAD_LIMIT = "FileTransfer.Direct.Global.Speed.DownloadLimit";

        public const string DIRECT_SPEED_UPLOAD_LIMIT = "FileTransfer.Direct.Speed.UploadLimit";
        public const string DIRECT_SPEED_DOWNLOAD_LIMIT = "FileTransfer.Direct.Speed.DownloadLimit";

        public const string P2P_STATUS = "FileTransfer.P2P.Status";
        public const string P2P_PORT = "FileTransfer.P2P.Port";

        #endregion


        public ConfigurationFileTransfer(IApplicationManager applicationManager) : base(applicationManager)
        {
        }

        protected override IDictionary<string, object> DefaultConfiguration
        {
            get
            {
                // A new dictionary is built on every get. Speed limits default to the string "0",
                // while P2P status and port are stored as bool and int.
                return new Dictionary<string, object>
                {
                    { DIRECT_GLOBAL_SPEED_UPLOAD_LIMIT, "0" },
                    { DIRECT_GLOBAL_SPEED_DOWNLOAD_LIMIT, "0" },

                    { DIRECT_SPEED_UPLOAD_LIMIT, "0" },
                    { DIRECT_SPEED_DOWNLOAD_LIMIT, "0" },
                    { P2P_STATUS, false },
                    { P2P_PORT, 13500 }
                };
            }
        }
    }
}
