/*
 * Works out the health of six Windows security areas plus User Account Control inside the
 * constructor and exposes the results as read-only properties. If wscapi.dll can be bound and the
 * wscsvc service is running, each area is read through WscGetSecurityProviderHealth. The read is
 * retried for up to 180 seconds while any of the five areas checked by HasNotMonitoredProviders
 * still reports NOTMONITORED. Areas still NOTMONITORED after that are filled from Windows Defender
 * WMI, the Windows Update COM API, the zone registry keys and the firewall COM object. Without
 * Security Center, every area comes from those sources and the service controller instead. UAC is
 * always read from the registry, last, so construction can block for several minutes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Miletia.Common.Logging;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Windows;
using Miletia.Common.Windows.RegistryUtils;
using System.ServiceProcess;
using WUApiLib;
namespace Miletia.Adapter.Windows.DeviceSecurity
{     public class SecurityProvider
      {         private readonly ILogger _logger;
          /// <summary>
          /// These values are set only by the constructor and the helpers it calls. ERROR marks a
          /// read that failed; NOTMONITORED is what GetHealth returns for a non-zero API return
          /// code, and it is what the retry loop and the fallback look for.
          /// </summary>
          public WSC_SECURITY_PROVIDER_HEALTH Antispyware { get; private set; }
          public WSC_SECURITY_PROVIDER_HEALTH Antivirus { get; private set; }
          public WSC_SECURITY_PROVIDER_HEALTH AutoUpdate { get; private set; }
          public WSC_SECURITY_PROVIDER_HEALTH Firewall { get; private set; }
          public WSC_SECURITY_PROVIDER_HEALTH InternetSettings { get; private set; }
          public WSC_SECURITY_PROVIDER_HEALTH UserAccountControl { get; private set; }
          public WSC_SECURITY_PROVIDER_HEALTH WindowsSecurityCenterService { get; private set; }
          /// <summary>
          /// All checks run here, synchronously, so every property is filled once construction
          /// returns. Expect up to about 150 s waiting for wscsvc plus up to about 175 s of retry
          /// sleeps.
          /// </summary>
          public SecurityProvider(bool monitoringQuery)
          {
              // monitoringQuery only chooses the logger: the named MonitoringLogger when true, the
              // default (null name) otherwise.
              _logger = Logger.GetLogger(this, monitoringQuery ? "MonitoringLogger" : null);

              // Short-circuit order matters: the DLL binding check runs first, so the service wait
              // of up to 150 s is skipped when wscapi.dll cannot be loaded. A false from either
              // test sends everything to the fallback branch.
              if (SecurityCenterAvailable && WaitForSecurityCenterReady())
              {
                  _logger.Info("Security Center available, using wscapi.dll");

                  // elapsed counts only the planned sleeps, not the time spent in the API calls.
                  // Passes start at elapsed 0, 5000, ..., 175000, so there are at most 36 passes
                  // and 35 sleeps of 5 s before the 180000 limit ends the loop.
                  int elapsed = 0;
                  do
                  {
                      // The first pass runs without sleeping; every later pass waits 5 s first,
                      // and the log shows 5000/1000 = 5 s and the planned elapsed seconds.
                      if (elapsed > 0)
                      {
                          _logger.Warn($"Some providers are still NOTMONITORED, retrying in {5000 / 1000}s... ({elapsed / 1000}s elapsed)");
                          Thread.Sleep(5000);
                      }

                      // Only query providers that are still NOTMONITORED (or on first pass)
                      if (Antispyware == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED || elapsed == 0)
                          Antispyware = GetHealth(WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_ANTISPYWARE);
                      if (Antivirus == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED || elapsed == 0)
                          Antivirus = GetHealth(WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_ANTIVIRUS);
                      if (AutoUpdate == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED || elapsed == 0)
                          AutoUpdate = GetHealth(WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_AUTOUPDATE_SETTINGS);
                      if (InternetSettings == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED || elapsed == 0)
                          InternetSettings = GetHealth(WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_INTERNET_SETTINGS);
                      if (Firewall == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED || elapsed == 0)
                          Firewall = GetHealth(WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_FIREWALL);
                      // WindowsSecurityCenterService is queried again here when NOTMONITORED, but
                      // it is not part of HasNotMonitoredProviders. It alone therefore never keeps
                      // the loop running, and ApplyFallbackForNotMonitoredProviders does not touch
                      // it.
                      if (WindowsSecurityCenterService == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED || elapsed == 0)
                          WindowsSecurityCenterService = GetHealth(WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_SERVICE);

                      elapsed += 5000;
                  } while (elapsed < 180000 && HasNotMonitoredProviders());

                  // Checked again after the loop because the loop also ends on the 180 s limit;
                  // only then are the remaining providers filled from other sources.
                  if (HasNotMonitoredProviders())
                  {
                      _logger.Warn($"Some providers are still NOTMONITORED after {180000 / 1000}s, falling back to WMI/Registry/COM for remaining providers");
                      ApplyFallbackForNotMonitoredProviders();
                  }
              }
              else
              {
                  _logger.Info("Security Center not available, using fallback (WMI/Registry/COM)");
                  // Each call sets only its own properties, so the order of these five calls does
                  // not change the results.
                  SetWindowsDefenderStatus();
                  SetAutomaticUpdatesStatus();
                  SetInternetSettingsStatus();
                  SetFirewallStatus();
                  SetWindowsSecurityCenterServiceStatus();
              }
              // Runs on both paths and never through the Security Center API, since the UAC member
              // of the provider enum is marked obsolete in favour of the registry.
              SetUserAccountControlStatus();
          }

          /// <summary>
          /// Checks five of the six Security Center values; WindowsSecurityCenterService is left
          /// out, so it affects neither the retry loop nor the fallback decision.
          /// </summary>
          private bool HasNotMonitoredProviders()
          {
              return Antispyware == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED
                  || Antivirus == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED
                  || AutoUpdate == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED
                  || InternetSettings == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED
                  || Firewall == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED;
          }

          private void ApplyFallbackForNotMonitoredProviders()
          {
              // Defender WMI sets Antispyware and Antivirus together. If only one of them was
              // NOTMONITORED, the other, already read from Security Center, is overwritten as
              // well.
              if (Antispyware == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED
                  || Antivirus == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED)
              {
                  _logger.Info("Fallback: retrieving Antispyware/Antivirus from Windows Defender WMI");
                  SetWindowsDefenderStatus();
              }
              if (AutoUpdate == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED)
              {
                  _logger.Info("Fallback: retrieving AutoUpdate from wuapi");
                  SetAutomaticUpdatesStatus();
              }
              if (InternetSettings == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED)
              {
                  _logger.Info("Fallback: retrieving InternetSettings from registry");
                  SetInternetSettingsStatus();
              }
              if (Firewall == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED)
              {
                  _logger.Info("Fallback: retrieving Firewall from HNetCfg.FwMgr");
                  SetFirewallStatus();
              }
          }

          /// <summary>
          /// Polls the wscsvc state every pollIntervalMs and returns true as soon as it is Running.
          /// With the defaults, checks happen at 0, 5, ..., 145 s (30 checks), and a sleep follows
          /// each failed check, so a false result comes after about 150 s.
          /// </summary>
          private bool WaitForSecurityCenterReady(int timeoutMs = 150000, int pollIntervalMs = 5000)
          {
              for (int elapsed = 0; elapsed < timeoutMs; elapsed += pollIntervalMs)
              {
                  // FirstOrDefault yields null when no service of that name exists; this is
                  // treated like not running and polling continues until the timeout.
                  var wsc = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == @"wscsvc");
                  if (wsc != null && wsc.Status == ServiceControllerStatus.Running)
                  {
                      _logger.Info($"Windows Security Center service is running after {elapsed / 1000}s");
                      return true;
                  }
                  _logger.Info($"Waiting for Windows Security Center service to be ready... ({elapsed / 1000}s elapsed)");
                  Thread.Sleep(pollIntervalMs);
              }
              _logger.Warn($"Windows Security Center service did not reach Running state within {timeoutMs / 1000}s");
              return false;
          }

          #region Check if "Windows Security Center" (wscsvc) is enabled
          /// <summary>
          /// Bound lazily on first call; SecurityCenterAvailable forces the binding early, so a
          /// missing DLL is detected before any health query.
          /// </summary>
          [DllImport("wscapi.dll")]
          private static extern int WscGetSecurityProviderHealth(int inValue, out int outValue);
          /// <summary>
          /// Values are single bits; GetHealth passes one member at a time, never a combination.
          /// </summary>
          [Flags]
          private enum WSC_SECURITY_PROVIDER
          {
              WSC_SECURITY_PROVIDER_NONE = 0,
              WSC_SECURITY_PROVIDER_FIREWALL = 1 << 0,
              WSC_SECURITY_PROVIDER_AUTOUPDATE_SETTINGS = 1 << 1,
              WSC_SECURITY_PROVIDER_ANTIVIRUS = 1 << 2,
              WSC_SECURITY_PROVIDER_ANTISPYWARE = 1 << 3,
              WSC_SECURITY_PROVIDER_INTERNET_SETTINGS = 1 << 4,
              [Obsolete("Don't use api to get UAC status, use registry keys instead", false)]
              WSC_SECURITY_PROVIDER_USER_ACCOUNT_CONTROL = 1 << 5,
              WSC_SECURITY_PROVIDER_SERVICE = 1 << 6
          }
          /// <summary>
          /// Finds the extern declaration by reflection (it is private and static, hence the
          /// binding flags) and asks Marshal.Prelink to load and bind it now. A
          /// DllNotFoundException gives false; any other exception from Prelink is not caught here
          /// and leaves the constructor.
          /// </summary>
          private bool SecurityCenterAvailable
          {             get
              {                 var deviceSecurity = typeof(SecurityProvider);
                  var bindingFlags = BindingFlags.NonPublic | BindingFlags.Static;
                  var name = nameof(WscGetSecurityProviderHealth);
                  var method = deviceSecurity.GetMethod(name, bindingFlags);
                  if (method == null)
                  {
                      return false;
                  }
                  try
                  {
                      Marshal.Prelink(method);
                  }
                  catch (DllNotFoundException)
                  {
                      return false;
                  }
                  return true;
              }
          }
          #endregion Check if "Windows Security Center" (wscsvc) is enabled

          #region Antispyware & Antivirus status (Windows Defender)
          /// <summary>
          /// Reads the Defender status class from WMI and sets both properties. true maps to GOOD
          /// and false to POOR; a missing or non-bool property gives ERROR, decided separately for
          /// each of the two.
          /// </summary>
          private void SetWindowsDefenderStatus()
          {
              var wmiObjectName = @"root/microsoft/windows/defender";
              var wmiClassName = @"MSFT_MpComputerStatus";
              var properties = new[] { "AntispywareEnabled", "AntivirusEnabled" };
              List<Dictionary<string, object>> wmiObjects;
              try
              {
                  // Any WMI failure becomes an empty list, which the check below turns into ERROR
                  // for both properties.
                  wmiObjects = Miletia.Common.Windows.UtilsWMI.GetWmiObject(wmiObjectName, wmiClassName, properties);
              }
              catch
              {
                  wmiObjects = new List<Dictionary<string, object>>();
              }
              // Exactly one instance is required; zero instances, several instances or a null list
              // all count as failure.
              var wmiObject = wmiObjects != null && wmiObjects.Count == 1
                  ? wmiObjects[0]
                  : null;
              if (wmiObject == null)
              {
                  _logger.Error(@"Unable to retrieve Windows Defender statuses using WMI");
                  Antispyware = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_ERROR;
                  Antivirus = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_ERROR;
                  return;
              }

              object antispywareValue;
              if (wmiObject.TryGetValue(properties[0], out antispywareValue) && antispywareValue is bool)
              {
                  var status = (bool)antispywareValue;
                  _logger.Info("Windows Defender antispyware is " + (status ? "enabled" : "disabled"));
                  Antispyware = status
                      ? WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD
                      : WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR;
              }
              else
              {
                  _logger.Error(@"Unable to retrieve Windows Defender antispyware status using WMI");
                  Antispyware = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_ERROR;
              }

              object antivirusValue;
              if (wmiObject.TryGetValue(properties[1], out antivirusValue) && antivirusValue is bool)
              {
                  var status = (bool)antivirusValue;
                  _logger.Info("Windows Defender antivirus is " + (status ? "enabled" : "disabled"));
                  Antivirus = status
                      ? WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD
                      : WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR;
              }
              else
              {
                  _logger.Error(@"Unable to retrieve Windows Defender antivirus status using WMI");
                  Antivirus = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_ERROR;
              }
          }
          #endregion Antispyware & Antivirus status (Windows Defender)

          #region Automatic Updates status
          /// <summary>
          /// Creates the automatic-updates COM object from its class ID and maps ServiceEnabled to
          /// GOOD or POOR. Any failure, including activation or the cast, gives ERROR.
          /// </summary>
          private void SetAutomaticUpdatesStatus()
          {
              try
              {
                  var autoUpdateType = Type.GetTypeFromCLSID(new Guid("BFE18E9C-6D87-4450-B37C-E02F0B373803"));
                  var autoUpdates = (AutomaticUpdates)Activator.CreateInstance(autoUpdateType);
                  AutoUpdate = autoUpdates.ServiceEnabled
                      ? WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD
                      : WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR;
              }
              catch
              {
                  _logger.Error(@"Unable to retrieve Automatic Updates status using wuapi.lib");
                  AutoUpdate = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_ERROR;
              }
          }
          #endregion Automatic Updates status

          #region Firewall status
          private void SetFirewallStatus()
          {
              try
              {
                  var firewallType = Type.GetTypeFromProgID("HNetCfg.FwMgr");
                  // Late-bound through dynamic, so a missing member, or a null type from
                  // GetTypeFromProgID, surfaces as an exception at run time and is caught below as
                  // ERROR.
                  dynamic firewall = Activator.CreateInstance(firewallType);
                  Firewall = firewall.LocalPolicy.CurrentProfile.FirewallEnabled
                      ? WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD
                      : WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR;
              }
              catch
              {
                  _logger.Error(@"Unable to retrieve Firewall status using HNetCfg.FwMgr");
                  Firewall = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_ERROR;
              }
          }
          #endregion Firewall status

          #region Internet Settings status
          /// <summary>
          /// Gives GOOD only if every zone that has a RecommendedLevel has a CurrentLevel equal to
          /// it; zones without a RecommendedLevel are skipped. With no zone subkeys at all the
          /// result is GOOD. Any exception outside the per-zone CurrentLevel read gives ERROR.
          /// </summary>
          private void SetInternetSettingsStatus()
          {
              try
              {
                  using (var registryKey = new LocalMachineRegistryUtils().OpenKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Zones", false))
                  {
                      bool status = true;
                      foreach (var subRegistryKey in registryKey.SubKeys)
                      {
                          var zoneName = (string)subRegistryKey.GetValue("DisplayName", null);
                          int? zoneLevel = null;
                          try
                          {
                              // A missing CurrentLevel comes back as null, and unboxing null or a
                              // non-int value to int throws. The zone is then marked non-compliant
                              // and zoneLevel stays null.
                              zoneLevel = (int)subRegistryKey.GetValue("CurrentLevel", null);
                          }
                          catch
                          {
                              status = false;
                          }
                          var obj = subRegistryKey.GetValue("RecommendedLevel", null);
                          if (obj is int)
                          {
                              var recommendedLevel = (int)obj;
                              // Lifted comparison: a null zoneLevel never equals an int, so such a
                              // zone fails here too. For example, CurrentLevel 3 with
                              // RecommendedLevel 3 passes, while 4 with 3 fails, and because of
                              // the &= one failing zone makes the overall status POOR.
                              var zoneCompliance = zoneLevel == recommendedLevel;
                              _logger.Info($@"Internet Settings for {zoneName} zone:"
                                         + $@" {(zoneCompliance ? string.Empty : @"not")} recommended level");
                              status &= zoneCompliance;
                          }
                          else
                          {
                              _logger.Info($@"Ignore Internet Settings for {zoneName} zone,"
                                         + $@" because of there is no recommended level");
                          }
                      }
                      InternetSettings = status
                          ? WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD
                          : WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR;
                  }
              }
              catch
              {
                  _logger.Error(@"Unable to retrieve Internet Settings status from registry");
                  InternetSettings = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_ERROR;
              }
          }
          #endregion Internet Settings status

          #region User Account Control status
          /// <summary>
          /// EnableLUA 0 gives POOR; otherwise ConsentPromptBehaviorAdmin 0 gives POOR, and
          /// anything else GOOD. Each read is an unboxing cast, so a missing or non-int value
          /// throws and yields ERROR.
          /// </summary>
          private void SetUserAccountControlStatus()
          {
              try
              {
                  using (var registryKey = new LocalMachineRegistryUtils().OpenKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", false))
                  {
                      var enableLUA = (int)registryKey.GetValue("EnableLUA", null);
                      if (enableLUA == 0)
                      {
                          UserAccountControl = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR;
                          return;
                      }
                      // Both consent values are read before the check, so a missing
                      // ConsentPromptBehaviorUser also leads to ERROR.
                      var consentPromptBehaviorAdmin = (int)registryKey.GetValue("ConsentPromptBehaviorAdmin", null);
                      var consentPromptBehaviorUser = (int)registryKey.GetValue("ConsentPromptBehaviorUser", null);
                      // A value of 0 for the admin consent behaviour (elevate without prompting)
                      // counts as POOR. A user value of 0 denies elevation and is acceptable.
                      if (consentPromptBehaviorAdmin == 0)
                      {
                          UserAccountControl = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR;
                          return;
                      }
                      UserAccountControl = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD;
                  }
              }
              catch
              {
                  _logger.Error(@"Unable to retrieve UAC status from registry");
                  UserAccountControl = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_ERROR;
              }
          }
          #endregion User Account Control status

          #region Windows Security Center service status
          /// <summary>
          /// Running maps to GOOD and any other state to POOR.
          /// </summary>
          private void SetWindowsSecurityCenterServiceStatus()
          {
              // GetServices is outside the try, so a failure to list services is not turned into
              // ERROR and propagates out of the constructor.
              var services = ServiceController.GetServices();
              try
              {
                  // Single throws when wscsvc is absent or listed more than once, which the catch
                  // turns into ERROR.
                  var wsc = services.Single(x => x.ServiceName == @"wscsvc");
                  WindowsSecurityCenterService = wsc.Status == ServiceControllerStatus.Running
                      ? WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD
                      : WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR;
              }
              catch
              {
                  _logger.Error(@"Unable to retrieve Windows Security Center service status");
                  WindowsSecurityCenterService = WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_ERROR;
              }
          }
          #endregion Windows Security Center service status

          /// <summary>
          /// Queries one provider and converts the raw integer. A zero return code with an output
          /// that matches a health member returns that member. A non-zero return code returns
          /// NOTMONITORED, so the constructor retries it. An exception, or an output matching no
          /// member, falls through to ERROR, which is never retried.
          /// </summary>
          private WSC_SECURITY_PROVIDER_HEALTH GetHealth(WSC_SECURITY_PROVIDER inputValue)
          {
              try
              {
                  var returnCode = WscGetSecurityProviderHealth((int)inputValue, out int outputValue);
                  if (returnCode == 0)
                  {
                      // A linear search over the enum members rather than a cast, so an unknown
                      // output value cannot become an undefined enum value; it reaches the ERROR
                      // return instead.
                      foreach (WSC_SECURITY_PROVIDER_HEALTH item in Enum.GetValues(typeof(WSC_SECURITY_PROVIDER_HEALTH)))
                      {
                          if ((int)item == outputValue)
                          {
                              _logger.Info($@"Health for security provider {inputValue}: {item}");
                              return item;
                          }
                      }
                  }
                  else
                  {
                      _logger.Warn($@"WscGetSecurityProviderHealth returned error code {returnCode} for security provider {inputValue}, will be retried");
                      return WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED;
                  }
              }
              catch (Exception e)
              {
                  _logger.Error($@"Unable to get health for security provider {inputValue}", e);
              }
              return WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_ERROR;
          }
      }
}
