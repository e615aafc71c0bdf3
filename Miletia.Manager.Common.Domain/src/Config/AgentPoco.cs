/*
 * Holds the record one agent keeps in the manager. It covers identity, enrollment and duplicate
 * detection, heartbeat, placement across a group and seven group levels, and manual and automatic
 * tags. It also holds settings for FTP updates, VNC, a local user account, USB storage, a RAM
 * drive, wallpaper and boot screen, proxy, mouse and keyboard, displays, autologon, screen saver
 * and NTP. Links to inventory, networks, plugins, health, security, remote services, API key and
 * firewall complete it. Most properties carry either ReportingOperators, which lists comparison
 * names as strings, or NotReportingExportable. Beyond four OS checks and a constructor that
 * pre-creates some members, the class has no behaviour.
 */
using System;
using System.Collections.Generic;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.UserExperience;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.RemoteServices;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebApi;

namespace Miletia.Manager.Common.Domain.Config
{
	[Serializable()]
	public class AgentPoco : Entity, IEnrolledAgentInfo
	{
		/// <summary>
		/// Computed on each read from OSFamily and never stored or settable. At most one of
		/// IsWindows, IsLinux, IsMacOS and IsAndroid is true, and all four are false for any other
		/// OSFamily value.
		/// </summary>
		public virtual bool IsWindows => OSFamily == OSFamily.Windows;

		public virtual bool IsLinux => OSFamily == OSFamily.Linux;

		public virtual bool IsMacOS => OSFamily == OSFamily.MacOS;

		public virtual bool IsAndroid => OSFamily == OSFamily.Android;
		/// <summary>
		/// Gives a new agent empty Connections, Networks, DeviceUsers, WriteFilters and Displays
		/// lists and a fresh InventoryPoco, so callers can add to them at once. UserRestrictions,
		/// ScreenSavers, Plugins and RemoteServices are not created and stay null until assigned,
		/// so code reading them must check for null.
		/// </summary>
		public AgentPoco()
		{
			Connections = new List<ApplicationProfilPoco>();
			Networks = new List<NetworkPoco>();
			Inventory = new Inventory.InventoryPoco();
			DeviceUsers = new List<DeviceUserPoco>();
			WriteFilters = new List<WriteFilterPoco>();
			Displays = new List<DisplayPoco>();
		}

		/// <summary>
		/// Chains to the parameterless constructor first, so the collections exist before
		/// AgentIdentifier is set. The identifier is stored as given, with no validation.
		/// </summary>
		public AgentPoco(Guid agentIdentifier) : this()
		{
			AgentIdentifier = agentIdentifier;
		}

		public virtual bool IsLegacy { get; set; }

		/// <summary>
		/// LastPulse and IsOnline are separate values; nothing in this class derives one from the
		/// other, so setting one leaves the other unchanged.
		/// </summary>
		[NotReportingExportable]
		public virtual DateTime LastPulse { get; set; }

		[NotReportingExportable]
		public virtual bool IsOnline { get; set; }

		public virtual bool IsInIncident { get; set; }

		/// <summary>
		/// InformativeComment through InformativeComment5 are five independent free-text slots,
		/// with no length or content rule enforced here.
		/// </summary>
		public virtual string InformativeComment { get; set; }

		public virtual string InformativeComment2 { get; set; }

		public virtual string InformativeComment3 { get; set; }

		public virtual string InformativeComment4 { get; set; }

		public virtual string InformativeComment5 { get; set; }

		public virtual string ProductName { get; set; }

		/// <summary>
		/// OperatingSystemType and OSFamily are set separately; only OSFamily feeds the
		/// IsWindows-style checks, and nothing here keeps the two consistent.
		/// </summary>
		public virtual OperatingSystemType OperatingSystemType { get; set; }

		public virtual OSFamily OSFamily { get; set; }

		[NotReportingExportable]
		public virtual bool Selected { get; set; }

		/// <summary>
		/// Group sits beside GroupLevel1 to GroupLevel7, all GroupManual references, and this class
		/// does not require them to agree with each other.
		/// </summary>
		[NotReportingExportable]
		public virtual GroupManual Group { get; set; }

		public virtual GroupManual GroupLevel1 { get; set; }

		public virtual GroupManual GroupLevel2 { get; set; }

		public virtual GroupManual GroupLevel3 { get; set; }

		public virtual GroupManual GroupLevel4 { get; set; }

		public virtual GroupManual GroupLevel5 { get; set; }

		public virtual GroupManual GroupLevel6 { get; set; }

		public virtual GroupManual GroupLevel7 { get; set; }

		/// <summary>
		/// Non-nullable, so an agent whose CreateDate was never set reads DateTime.MinValue rather
		/// than null. The same holds for the other DateTime properties except DeviceStartDate.
		/// </summary>
		[ReportingOperators("Equals", "GreaterThan", "LessThan")]
		public virtual DateTime CreateDate { get; set; }

		[ReportingOperators("Equals")]
		public virtual LicenseType Licence { get; set; }

		[ReportingOperators("Equals")]
		public virtual bool Dhcp { get; set; }

		[ReportingOperators("Equals")]
		public virtual EnrollementState EnrollementState { get; set; }

		[ReportingOperators("Equals", "GreaterThan", "LessThan")]
		public virtual DateTime EnrollementDate { get; set; }

		[NotReportingExportable]
		public virtual bool SynchronisationEnabled { get; set; }

		[ReportingOperators("Equals")]
		public virtual bool Removed { get; set; }

		[NotReportingExportable]
		public virtual CommandPoco BlockingCommand { get; set; }

		[NotReportingExportable]
		public virtual bool IsInPersistanceFuture { get; set; }

		/// <summary>
		/// PreviousAgentIdentifier has the same type as AgentIdentifier, but nothing here links the
		/// two or stops them holding the same value.
		/// </summary>
		[NotReportingExportable]
		public virtual Guid PreviousAgentIdentifier { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual Guid AgentIdentifier { get; set; }

		/// <summary>
		/// This class neither compares GeneratedHash with SavedHash nor sets DuplicationReason; all
		/// three are plain settable values.
		/// </summary>
		[NotReportingExportable]
		public virtual string GeneratedHash { get; set; }

		[NotReportingExportable]
		public virtual DuplicationReason DuplicationReason { get; set; }

		[NotReportingExportable]
		public virtual string SavedHash { get; set; }

		/// <summary>
		/// NetworkCards is a single string, and IpAddress, NetworkAddress and MacAddress below hold
		/// one value each. The Networks list holds NetworkPoco objects, and nothing keeps these
		/// scalars in step with it.
		/// </summary>
		[NotReportingExportable]
		public virtual string NetworkCards { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string MachineName { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string IpAddress { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string NetworkAddress { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string MacAddress { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string DeviceAgentVersion { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string PlatformVersion { get; set; }

		[NotReportingExportable]
		public virtual string DotNetFrameworkVersion { get; set; }

		[NotReportingExportable]
		public virtual string ProfilVersion { get; set; }

		[NotReportingExportable]
		public virtual string ImageVersion { get; set; }

		[ReportingOperators("Equals")]
		public virtual bool WriteFilterState { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string WriteFilterType { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string DefaultShell { get; set; }

		[NotReportingExportable]
		public virtual string AgentUrl { get; set; }

		/// <summary>
		/// The only nullable date here, so an unknown device start reads as null instead of
		/// DateTime.MinValue.
		/// </summary>
		[ReportingOperators("Equals", "GreaterThan", "LessThan")]
		public virtual DateTime? DeviceStartDate { get; set; }

		[ReportingOperators("Equals", "GreaterThan", "LessThan")]
		public virtual DateTime AgentStartDate { get; set; }

		[NotReportingExportable]
		public virtual bool IsInPersistance { get; set; }
		[NotReportingExportable]
		public virtual bool IsLocalServer { get; set; }

		[ReportingOperators("Equals", "GreaterThan", "LessThan")]
		public virtual DateTime LastAgentInfo { get; set; }

		[ReportingOperators("Equals")]
		public virtual bool WriteFiltersAvailable { get; set; }

		public virtual AgentFeatures AvailableFeatures { get; set; }

		/// <summary>
		/// Plain ints with no range check, so any int is accepted even though TCP ports run 0 to
		/// 65535.
		/// </summary>
		[ReportingOperators("Equals")]
		public virtual int SynchronisationPort { get; set; }

		[ReportingOperators("Equals")]
		public virtual int EnlistmentPort { get; set; }

		/// <summary>
		/// PulseDelay and HelloSleepMax are ints with no unit or range enforced in this class.
		/// </summary>
		[NotReportingExportable]
		public virtual int PulseDelay { get; set; }

		[NotReportingExportable]
		public virtual int HelloSleepMax { get; set; }

		[ReportingOperators("Equals")]
		public virtual bool InventoryEnabled { get; set; }

		/// <summary>
		/// Tag1 to Tag5 are free text. Each TagAutoN below is paired with a TagAutoNCommand string,
		/// and the class does not compute one from the other.
		/// </summary>
		[ReportingOperators("Equals", "Like")]
		public virtual string Tag1 { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string Tag2 { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string Tag3 { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string Tag4 { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string Tag5 { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string TagAuto1 { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string TagAuto1Command { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string TagAuto2 { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string TagAuto2Command { get; set; }

		public virtual string TagAuto3 { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string TagAuto3Command { get; set; }

		public virtual string TagAuto4 { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string TagAuto4Command { get; set; }

		public virtual string TagAuto5 { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string TagAuto5Command { get; set; }

		/// <summary>
		/// FtpPort is an int, while VncPort and ProxyPort are strings, so those two need parsing
		/// before numeric use.
		/// </summary>
		[NotReportingExportable]
		public virtual string FtpAddress { get; set; }

		[NotReportingExportable]
		public virtual int FtpPort { get; set; }

		[NotReportingExportable]
		public virtual string FtpLogin { get; set; }

		[NotReportingExportable]
		public virtual string FtpPassword { get; set; }

		[NotReportingExportable]
		public virtual string FtpPath { get; set; }

		[NotReportingExportable]
		public virtual FtpUpdateAction FtpAction { get; set; }

		[NotReportingExportable]
		public virtual bool FtpUpdateAutoEnabled { get; set; }

		[NotReportingExportable]
		public virtual string VncHost { get; set; }

		[NotReportingExportable]
		public virtual string VncPort { get; set; }

		[NotReportingExportable]
		public virtual string VncPassword { get; set; }

		[NotReportingExportable]
		public virtual bool VncServerState { get; set; }

		/// <summary>
		/// Each enable flag and its password string are independent; turning a flag off does not
		/// clear the matching password here.
		/// </summary>
		[NotReportingExportable]
		public virtual bool VncPasswordAccessEnable { get; set; }

		[NotReportingExportable]
		public virtual string VncPasswordAccess { get; set; }

		[NotReportingExportable]
		public virtual bool VncPasswordAdminEnable { get; set; }

		[NotReportingExportable]
		public virtual string VncPasswordAdmin { get; set; }

		[NotReportingExportable]
		public virtual bool VncUserPrompt { get; set; }

		[NotReportingExportable]
		public virtual bool VncEnable { get; set; }

		[NotReportingExportable]
		public virtual bool VncCanConfigure { get; set; }

		[NotReportingExportable]
		public virtual bool VncProxyCommandExecuted { get; set; }

		/// <summary>
		/// The local-user flags are independent bools. For example, UserChangePasswordAtLogon and
		/// UserPasswordCannotChange can both be true, since this class checks no combination.
		/// </summary>
		[NotReportingExportable]
		public virtual string UserAccount { get; set; }

		[NotReportingExportable]
		public virtual string UserPassword { get; set; }

		[NotReportingExportable]
		public virtual bool UserChangePasswordAtLogon { get; set; }

		[NotReportingExportable]
		public virtual bool UserPasswordCannotChange { get; set; }

		[NotReportingExportable]
		public virtual bool UserPasswordNeverExpires { get; set; }

		[NotReportingExportable]
		public virtual bool UserDisabled { get; set; }

		[NotReportingExportable]
		public virtual bool UserChangePassword { get; set; }
		/// <summary>
		/// UsbStorageDisable and UsbStorageReadOnly are separate flags, and both may be true at
		/// once.
		/// </summary>
		[ReportingOperators("Equals")]
		public virtual bool UsbStorageDisable { get; set; }

		[ReportingOperators("Equals")]
		public virtual bool UsbStorageReadOnly { get; set; }

		/// <summary>
		/// RamDriveLetter is an unchecked string and RamDriveSize an int with no unit or range
		/// enforced; RamDriveSuccess is stored separately, not derived.
		/// </summary>
		[ReportingOperators("Equals", "Like")]
		public virtual string RamDriveLetter { get; set; }

		[ReportingOperators("Equals", "GreaterThan", "LessThan")]
		public virtual int RamDriveSize { get; set; }

		[NotReportingExportable]
		public virtual bool RamDriveSuccess { get; set; }

		[NotReportingExportable]
		public virtual WallpaperPos WallpaperPosition { get; set; }

		/// <summary>
		/// WallpaperResources and WallpaperName, like BootscreenResources and BootscreenName, are
		/// set independently, so the name need not match the file.
		/// </summary>
		[NotReportingExportable]
		public virtual FileBasePoco WallpaperResources { get; set; }

		[NotReportingExportable]
		public virtual string WallpaperName { get; set; }

		[NotReportingExportable]
		public virtual string BootscreenName { get; set; }

		[NotReportingExportable]
		public virtual FileBasePoco BootscreenResources { get; set; }

		[NotReportingExportable]
		public virtual bool ProxyEnable { get; set; }

		[NotReportingExportable]
		public virtual string ProxyServer { get; set; }

		[NotReportingExportable]
		public virtual string ProxyPort { get; set; }

		[NotReportingExportable]
		public virtual bool ProxyOverrideLocal { get; set; }

		/// <summary>
		/// SystemDateTime and LastUpdateSystemDate are separate values, and CurrentTimeZone is a
		/// free string that is not applied to either.
		/// </summary>
		[ReportingOperators("Equals", "GreaterThan", "LessThan")]
		public virtual DateTime SystemDateTime { get; set; }

		[NotReportingExportable]
		public virtual DateTime LastUpdateSystemDate { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string CurrentTimeZone { get; set; }
		/// <summary>
		/// Both lists are created empty by the constructor and carry no reporting attribute.
		/// </summary>
		public virtual IList<ApplicationProfilPoco> Connections { get; set; }
		public virtual IList<NetworkPoco> Networks { get; set; }

		[ReportingOperators("Equals")]
		public virtual bool MouseRightHand { get; set; }

		/// <summary>
		/// Mouse and keyboard speeds, delays and rates are plain ints with no range enforced here.
		/// </summary>
		[NotReportingExportable]
		public virtual int MouseDblClickSpeed { get; set; }

		[NotReportingExportable]
		public virtual int MouseCursorSpeed { get; set; }

		[NotReportingExportable]
		public virtual bool MouseCursorShadow { get; set; }

		[NotReportingExportable]
		public virtual bool MouseHideCursorWhenTyping { get; set; }

		[ReportingOperators("Equals")]
		public virtual string KeyboardLanguage { get; set; }

		[NotReportingExportable]
		public virtual int KeyboardRepeatDelay { get; set; }

		[NotReportingExportable]
		public virtual int KeyboardRepeatRate { get; set; }

		[NotReportingExportable]
		public virtual int KeyboardCursorBlinkRate { get; set; }
		/// <summary>
		/// DisplayCurrent is null after construction and is not required to be one of the items in
		/// Displays.
		/// </summary>
		public virtual DisplayPoco DisplayCurrent { get; set; }

		public virtual IList<DisplayPoco> Displays { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string Domain { get; set; }

		[ReportingOperators("Equals")]
		public virtual bool AutologonAutoAdminLogon { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string AutologonDefaultDomain { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string AutologonDefaultUserName { get; set; }
		/// <summary>
		/// DeviceUsers starts as an empty list, but UserRestrictions and ScreenSavers start null.
		/// </summary>
		[NotReportingExportable]
		public virtual IList<DeviceUserPoco> DeviceUsers { get; set; }
		[NotReportingExportable]
		public virtual IList<UserRestrictionPoco> UserRestrictions { get; set; }

		[NotReportingExportable]
		public virtual bool ScreenSaverIsEnabled { get; set; }
		[NotReportingExportable]
		public virtual int ScreenSaverTimeout { get; set; }

		[NotReportingExportable]
		public virtual string ScreenSaverCurrent { get; set; }

		[NotReportingExportable]
		public virtual IList<ScreenSaverPoco> ScreenSavers { get; set; }

		/// <summary>
		/// Created by the constructor, so a new agent has an empty InventoryPoco rather than null.
		/// LastInventory is a separate date that is not updated when Inventory changes.
		/// </summary>
		public virtual Inventory.InventoryPoco Inventory { get; set; }

		[ReportingOperators("Equals", "GreaterThan", "LessThan")]
		public virtual DateTime LastInventory { get; set; }
		/// <summary>
		/// The WriteFilters list is not kept in step with the scalar WriteFilterState,
		/// WriteFilterType and WriteFiltersAvailable values.
		/// </summary>
		public virtual IList<WriteFilterPoco> WriteFilters { get; set; }

		[NotReportingExportable]
		public virtual string CertificateSecondSerialNumber { get; set; }

		/// <summary>
		/// NTPNames is a single string, and NTPEnabled is a separate flag that does not depend on
		/// it.
		/// </summary>
		public virtual string NTPNames { get; set; }

		public virtual bool NTPEnabled { get; set; }

		/// <summary>
		/// Plugins, DeviceHealth, DeviceSecurity, RemoteServices, ApiKey and Firewall all start
		/// null after construction.
		/// </summary>
		public virtual IList<PluginAgentPoco> Plugins { get; set; }
		public virtual DeviceHealthPoco DeviceHealth { get; set; }

		public virtual DeviceSecurityPoco DeviceSecurity { get; set; }

		public virtual string RepeaterID { get; set; }

		public virtual IList<RemoteServicePoco> RemoteServices { get; set; }

		public virtual DeviceApiKeyPoco ApiKey { get; set; }
		public virtual FirewallPoco Firewall { get; set; }
		public virtual bool RebootRequired { get; set; }
		/// <summary>
		/// GlpiComputerId is an int, so an unset value reads 0.
		/// </summary>
		public virtual int GlpiComputerId { get; set; }
		public virtual string OsLanguage { get; set; }
	}
}
