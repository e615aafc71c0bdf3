namespace Miletia.Web.Manager.ControllersUtils
{
    /// <summary>
    /// Radio choice of the "agent changed" trigger: any change of the property, or a change to a
    /// value matching the comparison.
    /// </summary>
    public enum AgentWatchedGroupChoice
    {
        AnyChange = 0,
        ValueChange = 1
    }

    /// <summary>
    /// Radio choice of the "agent in group" trigger: any group, or the one group chosen.
    /// </summary>
    public enum GroupWatchedChoice
    {
        GroupWatchedAny = 0,
        GroupWatchedOne = 1
    }

    /// <summary>
    /// Radio choice of the "move to group" action: an existing group, or a group tree built from
    /// the device's values.
    /// </summary>
    public enum MoveGroupChoice
    {
        MoveAgentInSelectedGroup = 0,
        MoveAgentCustomGroupTree = 1
    }
}
