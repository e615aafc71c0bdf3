namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    /// <summary>
    /// Enterprise type.
    /// </summary>
    public enum EnterpriseType
    {
        /// <summary>
        /// Enterprise type is unspecified.
        /// </summary>
        Unspecified = 0,

        /// <summary>
        /// Enterprise uses a google domain to create the enterprise and manage users.
        /// Users are managed by super admin (domain admin).
        /// </summary>
        GoogleDomainEnterprise = 1,

        /// <summary>
        /// Enterprise is not bounded to a google domain but a google play account enterprise.
        /// This enterprise can be managed by different google accounts, so at least one of them,
        /// should be the administrator.
        /// </summary>
        GooglePlayAccountsEnterprise = 2
    }
}
