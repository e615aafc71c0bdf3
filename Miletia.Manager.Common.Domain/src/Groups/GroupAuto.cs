using System;
using System.Collections.Generic;

namespace Miletia.Manager.Common.Domain.Groups
{
    [Serializable]
    public class GroupAuto : GroupDynamic
    {
        /// <summary>
        /// Child dynamic groups; not initialised here.
        /// </summary>
        public virtual IList<GroupDynamic> Childs { get; set; }

        /// <summary>
        /// Nom hibernate de la propriété
        /// </summary>
        public virtual string Property { get; set; }

        /// <summary>
        /// Nom de l'entité à la racine, par exemple : Porc.GroupLevel1, Porc.Group ou Porc.Logon
        /// </summary>
        public virtual string RootEntity { get; set; }

        public virtual bool Hidden { get; set; }
    }
}
