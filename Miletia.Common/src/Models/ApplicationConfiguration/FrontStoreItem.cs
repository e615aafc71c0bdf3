using System;

namespace Miletia.Common.Models.ApplicationConfiguration
{
    /// <summary>
    /// A Citrix store offered by a connection.
    /// </summary>
    [Serializable]
    public class FrontStoreItem
    {

        public string StoreId { get; set; }

        public string StoreName { get; set; }

        public string StoreUrl { get; set; }

        public string StoreDescription { get; set; }
    }
}
