namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    /// <summary>
    /// How the enterprise was created.
    /// </summary>
    public enum EnterpriseOrigin
    {
        /// <summary>
        /// Origin is unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Enterprise was created locally.
        /// </summary>
        Local = 1
    }
}
