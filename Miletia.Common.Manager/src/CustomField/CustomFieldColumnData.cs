/*
 * Cached per-user row for one custom field (name, type, description and id), plus the list type
 * that holds one user's rows in the cache.
 */
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Common.Manager.UserDataCache;

namespace Miletia.Common.Manager.CustomField
{
    public class CustomFieldColumnData : IUserDataCacheItem
    {
        public const string DataType = "CustomField";
        public string CustomFieldName { get; set; }
        public CustomFieldType CustomFieldType { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
    }

    public class CustomFieldDataList : UserDataCacheList<CustomFieldColumnData>
    {
        /// <summary>
        /// Copies every given row into the new list through the base list constructor.
        /// </summary>
        public CustomFieldDataList(IEnumerable<CustomFieldColumnData> data) : base(data)
        {
        }
    }
}
