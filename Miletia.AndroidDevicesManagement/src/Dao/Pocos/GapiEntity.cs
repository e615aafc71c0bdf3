/*
 * Serves as the base for the persisted Android entities, adding a name, creation and last-update
 * dates and a description to Entity.
 */
using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    public abstract class GapiEntity : Entity
    {
        public virtual string Name { get; set; }
        public virtual DateTime CreationDate { get; set; }
        public virtual DateTime LastUpdateDate { get; set; }
        public virtual string Description { get; set; }
    }
}
