/*
 * Holds one row of installed-application data: a count with publisher, name, version and id, plus
 * winget fields for an available version, package name and update status.
 */
using System;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.Dao.Repository.Inventory
{
    [Serializable]
    public class InstalledAppsMultiBean
    {
        public virtual int Count { set; get; }
        public virtual string Publisher { set; get; }
        public virtual string Name { set; get; }
        public virtual string Version { set; get; }
        public virtual int Id { set; get; }
        public virtual string WingetAvailableVersion { set; get; }
        public virtual string WingetAvailablePackageName { set; get; }
        public virtual WingetUpdateStatus WingetAvailableUpdate { set; get; }
    }


}
