using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Hosting;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Domain.File
{
    /// <summary>
    /// Base for every file kind. Guid links the file to TaskAssignedPoco.Guid, and Size, TotalSize
    /// and Checksum stay unset until an agent has acquired the file.
    /// </summary>
    [Serializable]
    public class FileBasePoco : Entity
    {
        public const string REPOSITORY_FILES = "RepositoryFiles";

        /// <summary>
        /// Gets or sets the Guid value of the file. Corresponds to TaskAssignedPoco.Guid.
        /// </summary>
        public virtual Guid Guid { get; set; }

        public virtual string Filename { get; set; }

        public virtual string Description { get; set; }

        public virtual DateTime DateCreated { get; set; }

        /// <summary>
        /// Gets or sets the size value of the file. This value is filled when the file has been "acquired" by an agent
        /// </summary>
        public virtual long Size { get; set; }

        /// <summary>
        /// Gets or sets the total size value of the file (including response file if available). This value is filled when the file has been "acquired" by an agent
        /// </summary>
        public virtual long TotalSize { get; set; }

        public virtual string Type { get; set; }

        public virtual bool Available { get; set; }

        /// <summary>
        /// Gets or sets the checksum value of the file. This value is filled when the file has been "acquired" by an agent
        /// </summary>
        public virtual string Checksum { get; set; }

        [NotReportingExportable]
        public virtual IList<CommandPoco> Commands { get; set; }

        [NotReportingExportable]
        public virtual IList<ConditionTriggerPoco> MonitoringConditions { get; set; }

        #region #region Ctor

        /// <summary>
        /// Both lists start empty, so callers can add without a null check.
        /// </summary>
        public FileBasePoco()
        {
            Commands = new List<CommandPoco>();
            MonitoringConditions = new List<ConditionTriggerPoco>();
        }

        #endregion

        #region #region Functions

        /// <summary>
        /// Maps the RepositoryFiles folder under the web app root and creates it on first use.
        /// MapPath returns null outside an ASP.NET host; the folder is then not created and null is
        /// returned, so callers must check it.
        /// </summary>
        public virtual string GetRepositoryFileFolder()
        {
            // The format string puts a separator on both sides of the name, giving a path such as
            // \RepositoryFiles\ on Windows.
            string repositoryFolder = HostingEnvironment.MapPath(string.Format("{0}{1}{0}", Path.DirectorySeparatorChar, REPOSITORY_FILES));
            if (repositoryFolder != null && !Directory.Exists(repositoryFolder))
            {
                Directory.CreateDirectory(repositoryFolder);
            }

            return repositoryFolder;
        }

        #endregion
    }
}
