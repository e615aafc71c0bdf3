/*
 * A file entry extended with a stored unique file name, a file version, a folder name and an
 * enabled flag.
 */
using System;

namespace Miletia.Manager.Common.Domain.File
{
    #region #region FileEnginePoco

    [Serializable]
    public class FileEnginePoco : FileBasePoco
    {
        public virtual string UniqueFileName { get; set; }
        public virtual string FileVersion { get; set; }
        public virtual string FolderName { get; set; }
        public virtual bool Enabled { get; set; }
    }

    #endregion
}
