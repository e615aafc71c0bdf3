/*
 * Abstract dynamic group whose Parent may be any kind of Group.
 */
using System;

namespace Miletia.Manager.Common.Domain.Groups
{
    [Serializable]
    public abstract class GroupDynamic : Group, IGroupDynamic
    {
        public virtual Group Parent { get; set; }
    }
}
