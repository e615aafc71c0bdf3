/*
 * Persisted connection profile holding the target, credentials, launch options, shortcut flags and
 * a list of Citrix stores. Attributes mark which properties reporting may filter on and which are
 * left out of export. Its only behaviour, Update, normalises the stored Password: it probes
 * whether the value already decrypts, and when it does not, it encrypts the value in place and
 * hands the instance back as changed.
 */
namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using System.Collections.Generic;
    using Miletia.Common.ConnectionLauncher;
    using Miletia.Common.Models.ApplicationConfiguration;
    using Miletia.Common.Update;
    using Miletia.Common.Utils;
    using Miletia.Manager.Common.Domain.Common;
    using Miletia.Manager.Common.Domain.File;

    /// <summary>
    /// POCO used to persist a application profil transaction board in the database
    /// </summary>
    [Serializable]
    public class ApplicationProfilPoco : Entity, IUpdatablePoco
    {
        #region properties

        [ReportingOperators("Equals", "Like")]
        public virtual string ConnectionName { get; set; }

        [ReportingOperators("Equals")]
        public virtual ConnectionType ConnectionType { get; set; }

        [NotReportingExportable]
        public virtual ActionConnection Action { get; set; }

        [NotReportingExportable]
        public virtual bool AdvancedConfiguration { get; set; }

        [NotReportingExportable]
        public virtual bool FullScreen { get; set; }

        [NotReportingExportable]
        public virtual string HostName { get; set; }

        [NotReportingExportable]
        public virtual string Port { get; set; }

        [NotReportingExportable]
        public virtual string Login { get; set; }

        /// <summary>
        /// Holds the encrypted form after Update has run. A value that fails to decrypt is treated
        /// as plain text and encrypted by Update.
        /// </summary>
        [NotReportingExportable]
        public virtual string Password { get; set; }

        [NotReportingExportable]
        public virtual string Domain { get; set; }

        [NotReportingExportable]
        public virtual string PathExe { get; set; }

        [ReportingOperators("Equals")]
        public virtual bool AutoStart { get; set; }

        [ReportingOperators("Equals")]
        public virtual bool ShortcutDesktop { get; set; }

        [ReportingOperators("Equals")]
        public virtual bool ShortcutStartMenu { get; set; }

        [ReportingOperators("Equals")]
        public virtual bool AutoReconnect { get; set; }

        [ReportingOperators("Equals")]
        public virtual bool ReplaceShell { get; set; }

        [NotReportingExportable]
        public virtual string OldShell { get; set; }

        [ReportingOperators("Equals", "Like")]
        public virtual string Failover { get; set; }

        [ReportingOperators("Equals")]
        public virtual string WorkingDirectory { get; set; }

        [ReportingOperators("Equals")]
        public virtual string Arguments { get; set; }

        [NotReportingExportable]
        public virtual string Name { get; set; }

        [NotReportingExportable]
        public virtual FileBasePoco Resource { get; set; }

        [NotReportingExportable]
        public virtual LoginType LoginType { get; set; }

        [NotReportingExportable]
        public virtual SelfServiceType SelfServiceType { get; set; }

        [NotReportingExportable]
        public virtual bool AuthorizeHttp { get; set; }

        [NotReportingExportable]
        public virtual bool EnablePreLaunch { get; set; }

        /// <summary>
        /// Citrix Stores
        /// This Property must be a IList=>List to support NHibernate
        /// </summary>
        [NotReportingExportable]
        public virtual IList<CitrixFrontStorePoco> Stores { get; set; }

        #endregion properties

        /// <summary>
        /// Returns null when nothing changed and returns this instance when Password was rewritten.
        /// Running it twice is harmless because the second decrypt succeeds.
        /// </summary>
        public virtual IUpdatedPoco Update()
        {
            // Stays null unless the catch below runs, so callers can tell an untouched profile
            // from an updated one.
            IUpdatedPoco toReturn = null;
            try
            {
                // The decrypted result is discarded. The call only serves as a test, and any
                // exception it throws is taken to mean the password is not yet encrypted.
                Utils.DecryptString(this.Password);
            }
            catch (Exception)
            {
                // Update Password
                string password = Utils.EncryptString(this.Password);
                // Encrypting only on decrypt failure keeps an already-encrypted password from
                // being encrypted a second time.
                this.Password = password;

                toReturn = this;
            }

            return toReturn;
        }
    }
}
