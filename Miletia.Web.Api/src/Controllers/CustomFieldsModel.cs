/*
 * Defines the JSON shapes exchanged by the custom-fields API: a flat model for a field and one
 * agent's string value, a subclass whose value is a file object instead of a string, and that file
 * object's size, name and download link. JsonProperty attributes fix the camel-case names that
 * clients see.
 */
using System;

using Newtonsoft.Json;

namespace Miletia.Web.Api.Controllers
{
    [Serializable]
    public class CustomFieldsModel
    {
        [JsonProperty("fieldId")]
        public int FieldId { get; set; }

        [JsonProperty("fieldName")]
        public string FieldName { get; set; }

        [JsonProperty("fieldType")]
        public int FieldType { get; set; }

        [JsonProperty("fieldTypeDescription")]
        public string FieldTypeDescription { get; set; }

        [JsonProperty("fieldDescription")]
        public string FieldDescription { get; set; }

        [JsonProperty("fieldCreateDate")]
        public DateTime FieldCreateDate { get; set; }

        [JsonProperty("fieldAgentId")]
        public string FieldAgentId { get; set; }

        [JsonProperty("fieldValue")]
        public string FieldValue { get; set; }
    }

    [Serializable]
    public class CustomFieldsFileModel : CustomFieldsModel
    {
        /// <summary>
        /// Copies every base property except FieldValue, so the string value of the source model is
        /// not carried over.
        /// </summary>
        public CustomFieldsFileModel(CustomFieldsModel customFieldsModel)
        {
            this.FieldId = customFieldsModel.FieldId;
            this.FieldName = customFieldsModel.FieldName;
            this.FieldType = customFieldsModel.FieldType;
            this.FieldTypeDescription = customFieldsModel.FieldTypeDescription;
            this.FieldDescription = customFieldsModel.FieldDescription;
            this.FieldAgentId = customFieldsModel.FieldAgentId;
            this.FieldCreateDate = customFieldsModel.FieldCreateDate;
        }

        /// <summary>
        /// Redeclares FieldValue as a file object under the same JSON name, so file fields and
        /// string fields share one key in the response.
        /// </summary>
        [JsonProperty("fieldValue")]
        public CustomFieldsFileValue FieldValue { get; set; }
    }

    [Serializable]
    public class CustomFieldsFileValue
    {
        [JsonProperty("size")]
        public long Size { get; set; }
        [JsonProperty("fileName")]
        public string FileName { get; set; }
        [JsonProperty("downloadLink")]
        public string DownloadLink { get; set; }
    }
}
