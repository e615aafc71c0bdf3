namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Manager.Common.Domain.Common;

    /// <summary>
    /// Entity for one Citrix store entry. ApplicationProfilPoco holds a list of these in its Stores
    /// property.
    /// </summary>
    [Serializable]
    public class CitrixFrontStorePoco : Entity
    {
        /// <summary>
        /// Citrix Front Store Id
        /// </summary>
        public virtual string StoreId { get; set; }

        /// <summary>
        /// Citrix Front Store Name
        /// </summary>
        public virtual string StoreName { get; set; }

        /// <summary>
        /// Citrix Front Store Url
        /// </summary>
        public virtual string StoreUrl { get; set; }

        /// <summary>
        /// Citrix Front Store Description
        /// </summary>
        public virtual string StoreDescription { get; set; }
    }
}
