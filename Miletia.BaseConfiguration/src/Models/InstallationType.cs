namespace Miletia.BaseConfiguration.Models
{
    /// <summary>
    /// The type of the customer to which we deliver this product
    /// </summary>
    public enum InstallationType
    {
        /// <summary>
        /// The first member (0) is the seeded GLOBAL.INSTALLATION_TYPE default.
        /// </summary>
        EndUser,
        ManagedServicesProvider,
    }

}
