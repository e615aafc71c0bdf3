using System;

namespace Miletia.Common.Models.GeneralConfiguration
{
    /// <summary>
    /// Files to archive on the device and upload.
    /// </summary>
    [Serializable]
    public class FileArchiveModel : ModelTransfer, IModelUpload
    {

        public int Id { get; set; }

        public int IncidentId { get; set; }

        public bool Compress { get; set; }

        public bool GetLastModifiedFile { get; set; }

        /// <summary>
        /// False: TargetPath is one file or folder. True: TargetPath lists several items
        /// separated by '|', which are zipped together.
        /// </summary>
        public bool MultipleItems { get; set; }
    }
}
