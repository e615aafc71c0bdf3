/*
 * A base repository for GapiEntity types that stamps dates before passing to DaoBase: Save sets
 * CreationDate and LastUpdateDate to one UTC instant, and Update refreshes only LastUpdateDate.
 */
using System;

using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.Dao;
using Miletia.Dao.Repository;

namespace Miletia.AndroidDevicesManagement.Dao.Repository
{
    /// <summary>
    /// Base class for DAO of <see cref="GapiEntity"/>.
    /// </summary>
    public abstract class DaoGapi<T> : DaoBase<T, int> where T : GapiEntity, new()
    {
        protected DaoGapi(DaoTransaction transaction)
            : base(transaction) { }

        public override void Save(T entity)
        {
            entity.CreationDate = entity.LastUpdateDate = DateTime.UtcNow;
            base.Save(entity);
        }

        public override void Update(T entity)
        {
            entity.LastUpdateDate = DateTime.UtcNow;
            base.Update(entity);
        }
    }
}
