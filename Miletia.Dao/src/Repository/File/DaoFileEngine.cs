using System;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Dao.Repository.File
{
    /// <summary>
    /// Repository of the files the engines distribute (agent updates, VNC binaries), each known by
    /// a unique name.
    /// </summary>
    public class DaoFileEngine : DaoFileBase<FileEnginePoco, int>
    {
        public DaoFileEngine(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// Returns null when no engine file has this unique name.
        /// </summary>
        public FileEnginePoco GetFromUniqueName(string uniqueName)
        {
            return session.QueryOver<FileEnginePoco>().Where(x => x.UniqueFileName == uniqueName).Take(1).SingleOrDefault();
        }

        public FileEnginePoco GetFromGuid(Guid guid)
        {
            return Get(guid);
        }
    }
}
