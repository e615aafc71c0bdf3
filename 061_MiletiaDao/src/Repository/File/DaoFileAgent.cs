using Miletia.Manager.Common.Domain.File;

namespace Miletia.Dao.Repository.File
{
    /// <summary>
    /// Repository of the files sent by agents.
    /// </summary>
    public class DaoFileAgent : DaoFileBase<FileAgentPoco, int>
    {
        public DaoFileAgent(DaoTransaction transaction) : base(transaction)
        {
        }
    }
}
