/*
 * Manual group subtype that adds no members of its own.
 */
using System;

namespace Miletia.Manager.Common.Domain.Groups
{
    [Serializable]
    public class GroupActiveDirectory : GroupManual
    {
    }
}
