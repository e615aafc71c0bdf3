/*
 * A group that also has a settable parent Group.
 */
namespace Miletia.Manager.Common.Domain.Groups
{
    public interface IGroupDynamic : IGroup
    {
        Group Parent { get; set; }
    }
}
