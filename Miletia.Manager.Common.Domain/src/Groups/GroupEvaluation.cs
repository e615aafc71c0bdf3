using System;

namespace Miletia.Manager.Common.Domain.Groups
{
    /// <summary>
    /// Evaluation group: a scope holding it is not narrowed to groups.
    /// </summary>
    [Serializable]
    public class GroupEvaluation : GroupManual
    {
    }
}
