using Miletia.BaseConfiguration;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// Manager configuration keys the controllers read by name.
    /// </summary>
    public static class ConfigNames
    {
        public const string MailToGroup1Name = ConfigurationManager.MAIL_TO_GROUP1_NAME;
        public const string MailToGroup2Name = ConfigurationManager.MAIL_TO_GROUP2_NAME;
        public const string MailToGroup3Name = ConfigurationManager.MAIL_TO_GROUP3_NAME;
        public const string MailToGroup4Name = ConfigurationManager.MAIL_TO_GROUP4_NAME;
        public const string MailToGroup5Name = ConfigurationManager.MAIL_TO_GROUP5_NAME;
    }
}
