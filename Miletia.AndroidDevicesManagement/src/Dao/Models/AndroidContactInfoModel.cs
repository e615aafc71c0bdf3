/*
 * Holds an enterprise's contact details: a contact email, plus a name, email and phone for a data
 * protection officer and for an EU representative. Every property is a string with an explicit
 * camelCase JSON name. AndroidEnterpriseModel nests this object under contactInfo.
 */
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.Dao.Models
{
    public class AndroidContactInfoModel
    {
        #region JSON properties

        [JsonProperty(PropertyName = "contactEmail")]
        public string ContactEmail { get; set; }

        [JsonProperty(PropertyName = "dataProtectionOfficerName")]
        public string DataProtectionOfficerName { get; set; }

        [JsonProperty(PropertyName = "dataProtectionOfficerEmail")]
        public string DataProtectionOfficerEmail { get; set; }

        [JsonProperty(PropertyName = "dataProtectionOfficerPhone")]
        public string DataProtectionOfficerPhone { get; set; }

        [JsonProperty(PropertyName = "euRepresentativeName")]
        public string EuRepresentativeName { get; set; }

        [JsonProperty(PropertyName = "euRepresentativeEmail")]
        public string EuRepresentativeEmail { get; set; }

        [JsonProperty(PropertyName = "euRepresentativePhone")]
        public string EuRepresentativePhone { get; set; }

        #endregion
    }
}
