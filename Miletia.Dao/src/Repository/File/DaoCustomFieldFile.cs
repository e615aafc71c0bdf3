using System;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Dao.Repository.File
{
    /// <summary>
    /// Repository of the files uploaded as custom field values.
    /// </summary>
    public class DaoCustomFieldFile : DaoFileBase<CustomFieldFilePoco, int>
    {
        public DaoCustomFieldFile(DaoTransaction transaction) : base(transaction)
        {
        }

        public DaoTransaction Transaction => transaction;

        /// <summary>
        /// Returns null when no custom field file has this Guid.
        /// </summary>
        public CustomFieldFilePoco GetCustomFieldFile(Guid guid)
        {
            return Get(guid);
        }
    }
}
