namespace Miletia.Common.AutomaticPolicies
{
    /// <summary>
    /// Aciton Automatic Policies - Define each type of actions
    /// </summary>
    public enum ActionType
    {
        /// <summary>
        /// Values are stored by number, so existing numbers must not change.
        /// </summary>
        Notification = 0,
        MoveGroup = 1,
        PlayTemplate = 2,
        DeployRule = 3,
        NotificationWithAttachment = 4,
        RefreshInventoryAndConformity = 5,

        // Names the pages and the recipe queries use for the actions above; same values.
        SendNotification = Notification,
        MoveInGroup = MoveGroup,
        GroupMembership = MoveGroup,
        ExecuteTemplate = PlayTemplate,
        Application = PlayTemplate,
        FileDeployment = DeployRule,
        RefreshInventory = RefreshInventoryAndConformity
    }
}
