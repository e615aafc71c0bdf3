namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Common.AutomaticPolicies;
    using Miletia.Manager.Common.Domain.Common;

    /// <summary>
    /// This POCO is used to store trigActSettings in Database
    /// </summary>
    [Serializable]
    public class TrigActSettingsPoco : Entity
    {
        /// <summary>
        /// this is the trigger or the Act
        /// </summary>
        public virtual ISettings Settings { get; set; }

        /// <summary>
        /// This flag is stored with the setting and is separate from deleting the row.
        /// </summary>
        public virtual bool Remove { get; set; }

        /// <summary>
        /// this describes the type of the "real" automatic Policies class instance. We don't use GetType as this would give us a proxy type from NHibernate
        /// </summary>
        public virtual int TypeTrigActSetting { get; set; }

        /// <summary>
        /// The stored TypeTrigActSetting integer is what identifies the concrete policy class.
        /// </summary>
        public virtual TypeSetting Type { get; set; }

        public virtual int TemplateId { get; set; }
    }
}
