/*
 * Issue kinds reported for the MQTT setup; Unknown is 0, so a default value reads as Unknown
 * rather than None.
 */
namespace Miletia.ManagerMqtt {
   public enum MqttIssueType {
      Unknown,
      None,
      NotExportableCertificate,
      AuthorityMisconfigured,
      ClientDisconnected,
      DnsNotConfigured,
      ConfigurationFileNotFound,
      NotSecuredConfiguration,
      EmqxDirectoryNotFound,
      NotValidCertificate,
      LocalBrokerScriptFileNotFound,
      LocalBrokerScriptFailure,
      LocalBrokerCommandFailure,
      LocalBrokerExited,
      CertificateNotFound,
      PasswordRequired,
      ClientNotAuthorized,
      VCRedistributableNotInstalled,
      IdentityConfigurationInvalid,
      LocalBrokerMalware,
      // Name used by LocalBrokerManager for the same issue.
      VisualCppRedistributableNotInstalled = VCRedistributableNotInstalled
   }
}
