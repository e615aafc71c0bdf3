namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    /// <summary>
    /// Enterprise status.
    /// </summary>
    public enum EnterpriseStatus
    {
        /// <summary>
        /// Status is unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Android management enterprise being created.
        /// </summary>
        Creating = 1,

        /// <summary>
        /// Android management enterprise being imported.
        /// </summary>
        Importing = 2,

        /// <summary>
        /// Enterprise being checked.
        /// </summary>
        Checking = 3,

        /// <summary>
        /// Enterprise is being ignored by the user.
        /// </summary>
        Ignored = 4,

        /// <summary>
        /// Android management enterprise is ready to use.
        /// </summary>
        Ready = 5,

        /// <summary>
        /// Android management enterprise failed on creation, import or checkup.
        /// </summary>
        Error = 6,

        /// <summary>
        /// Enterprise group was not found.
        /// </summary>
        MissingGroup = 7,

        /// <summary>
        /// Enterprise was deleted.
        /// </summary>
        Deleted = 8,
        // The web manager (Miletia.Web.Manager) names a ready enterprise active.
        ENTERPRISE_ACTIVE = Ready
    }
}
