namespace Miletia.Web.Manager.Models
{
    /// <summary>
    /// The managed-configuration page of an Android application: the web token of its frame and
    /// the application it configures.
    /// </summary>
    public class AndroidApplicationAdvancedConfigurationsModel
    {
        public string Value { get; set; }

        public string PackageName { get; set; }

        public string McmId { get; set; }
    }
}
