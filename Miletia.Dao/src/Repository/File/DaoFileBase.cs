using System;
using System.Collections.Generic;
using System.IO;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Dao.Repository.File
{
    /// <summary>
    /// Repository of the stored files of one kind; the contents live in the repository folder
    /// under the file's Guid.
    /// </summary>
    public class DaoFileBase<T, TK> : DaoBase<T, TK> where T : FileBasePoco
    {
        public DaoFileBase(DaoTransaction transaction) : base(transaction)
        {
        }

        public virtual T GetById(int id)
        {
            return session.Get<T>(id);
        }

        /// <summary>
        /// The file name of the file with this id; null when there is none (e.g. id 0, no script).
        /// </summary>
        public virtual string GetFileNameById(int id)
        {
            return GetById(id)?.Filename;
        }

        /// <summary>
        /// Returns null when no file has this Guid.
        /// </summary>
        public virtual T Get(Guid guid)
        {
            return session.QueryOver<T>().Where(x => x.Guid == guid).Take(1).SingleOrDefault();
        }

        public static string GetRepositoryFileFolder()
        {
            return new FileBasePoco().GetRepositoryFileFolder();
        }

        public static string GetPhysicalFilePath(FileBasePoco file)
        {
            return Path.Combine(GetRepositoryFileFolder() ?? string.Empty, file.Guid.ToString());
        }

        /// <summary>
        /// A Guid whose file does not exist yet in the repository folder.
        /// </summary>
        public static Guid GetNewGuidForFile()
        {
            var folder = GetRepositoryFileFolder() ?? string.Empty;
            Guid guid;
            do
            {
                guid = Guid.NewGuid();
            }
            while (System.IO.File.Exists(Path.Combine(folder, guid.ToString())));
            return guid;
        }

        /// <summary>
        /// True while a command or a monitoring condition still refers to the file.
        /// </summary>
        public static bool IsUsed(FileBasePoco file)
        {
            return (file.Commands != null && file.Commands.Count > 0)
                || (file.MonitoringConditions != null && file.MonitoringConditions.Count > 0);
        }
    }

    /// <summary>
    /// Repository of every stored file whatever its kind.
    /// </summary>
    public class DaoFileBase : DaoFileBase<FileBasePoco, int>
    {
        public DaoFileBase(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// The files that have no checksum yet.
        /// </summary>
        public IList<FileBasePoco> GetAllWithoutChecksum()
        {
            return session.QueryOver<FileBasePoco>().Where(x => x.Checksum == null).List();
        }
    }
}
