/*
 * UI model for one custom field, holding its own value, file Id and file size next to inherited
 * counterparts; both file Ids and both sizes are nullable, so they can be absent.
 */
using System;
using Miletia.Common.Api;
using Miletia.Manager.Common.Domain.Inventory.CustomField;

namespace Miletia.Dao.Models.CustomFields
{
    public class CustomFieldModel : IUiModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public CustomFieldType Type { get; set; }
        public string Description { get; set; }
        public string InheritedValue { get; set; }
        public string Value { get; set; }
        public int? InheritedFileId { get; set; }
        public int? FileId { get; set; }
        public long? InheritedFileSize { get; set; }
        public long? FileSize { get; set; }
    }
}
