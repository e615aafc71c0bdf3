namespace Miletia.Dao.Models.Groups
{
    /// <summary>
    /// I represent the various types of group.
    /// </summary>
    public enum GroupType
    {
        /// <summary>
        /// Members follow declaration order, so Unassigned is 0; inserting a member would shift the
        /// numbers of those after it.
        /// </summary>
        Unassigned,
        AllGroups,
        AllDevices,
        Static,
        ActiveDirectory,
        Organization = AllDevices,
        Group = Static
    }
}
