/*
 * Names the kinds of asynchronous events, and each subscription reports one of them as its Type.
 * The members take implicit values from 0 in declaration order, so inserting or reordering a
 * member changes the numbers of every member after it.
 */
namespace Miletia.Async
{
    public enum AsyncEventType
    {
        Groups,
        DevicesList,
        DevicesOverview,
        LogTasks,
        LogCommands,
        TemplatesList,
        DownloadsList,
        UploadsList,
        CustomFieldList,
        CertificatesList,
        GeneralSettingsUpdated,
        VncProxy,
        MonitoringAlertCounter,
        MonitoringOnOff,
        NotificationCenter,
        Licenses,
        LandingPage,
        ForceLogout,
        FirewallRules,
        DeviceStatus,
        DeviceRebootRequired,
        PatchManagementDevice,
        PatchManagementGroup,
        ConnectedUser,
        UserColumnsChanged,
        AutoUpdateSettings,
        Android,
        Conformity,
        Automations,
        RequestVncProxyList,
    }
}
