/*
 * Persists AgentPoco in the wp_agent table through a Fluent NHibernate class map that NHibernate
 * reads once when it builds its configuration. The constructor declares every column, two
 * read-only computed properties, references to single related rows and collections keyed back to
 * the agent through agent_Id. It also sets how those related rows are fetched and cascaded. Saves
 * are guarded by dirty-column optimistic locking instead of a version column, so concurrent edits
 * to different columns of the same agent do not conflict.
 */
using System;
using System.Linq;
using System.Web;
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.RemoteServices;
using Miletia.Manager.Common.Domain.WebApi;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Mapping.Config
{
    internal sealed class AgentMap : ClassMap<AgentPoco>
    {
        internal const string suffixe = "agent";

        public AgentMap()
        {
            Table("wp_agent");
            Id(x => x.Id);
            // With dirty locking, each UPDATE's WHERE clause also checks the old values of the
            // columns being changed. If another session changed one of them first, no row matches
            // and NHibernate raises a stale-state error instead of overwriting it.
            this.OptimisticLock.Dirty();
            // Dirty optimistic locking only works with dynamic update, because the UPDATE must
            // list exactly the changed columns; removing this line breaks the lock mode set above.
            DynamicUpdate();
            // Computed on every load and never written. It counts wp_agent_identity rows that
            // share this agent's AgentIdentifier and subtracts the count from 1. No match gives 1,
            // one match gives 0, and two matches would give -1.
            Map(x => x.IsLegacy).Formula(@"(
                SELECT 1 - count(agent_identity.AgentIdentifier)
                FROM wp_agent_identity agent_identity
                LEFT OUTER JOIN wp_agent agent on agent_identity.AgentIdentifier = agent.AgentIdentifier
                WHERE agent.Id = Id
            )");
            // Read-only value from the agent's wp_lastpulse row; when no pulse row exists for this
            // agent the subquery yields null.
            Map(x => x.IsOnline).Formula("(SELECT lp.IsOnline FROM wp_lastpulse lp WHERE lp.agent_Id = Id)");
            Map(x => x.Licence);
            Map(x => x.EnrollementState);
            Map(x => x.EnrollementDate).CustomDateTime();
            Map(x => x.SynchronisationEnabled);
            Map(x => x.CreateDate).CustomDateTime();
            Map(x => x.Removed);
            Map(x => x.IsInPersistanceFuture);
            Map(x => x.LastAgentInfo).CustomDateTime();
            // Not.LazyLoad fetches the blocking command and the group together with the agent, so
            // they can be read after the session is gone.
            References(x => x.BlockingCommand).Column("BlockingCommand_Id").Not.LazyLoad();            
            References(o => o.Group).Column("Group_Id").Not.LazyLoad();
            // The seven level references use default column naming and default lazy loading,
            // unlike Group above.
            References(o => o.GroupLevel1);
            References(o => o.GroupLevel2);
            References(o => o.GroupLevel3);
            References(o => o.GroupLevel4);
            References(o => o.GroupLevel5);
            References(o => o.GroupLevel6);
            References(o => o.GroupLevel7);
            Map(x => x.ProductName);
            Map(x => x.OperatingSystemType);
            // The property name differs from its column, so the column is named explicitly here.
            Map(x => x.OSFamily).Column("OperatingSystemFamily").AsEnum<OSFamily>();
            // Stored through StringBackedGuidUserType and declared not null, so an insert or
            // update with a null value fails in the database.
            Map(x => x.PreviousAgentIdentifier).CustomType(typeof(StringBackedGuidUserType)).Not.Nullable();
            Map(x => x.InformativeComment);
            Map(x => x.InformativeComment2);
            Map(x => x.InformativeComment3);
            Map(x => x.InformativeComment4);
            Map(x => x.InformativeComment5);
            // Cascade.All saves, updates and deletes the API key along with the agent, but it is
            // only fetched when first touched.
            References(x => x.ApiKey).Column("ApiKey_Id").Cascade.All().LazyLoad();
            // The unique constraint gives each agent its own identifier; the IsLegacy formula
            // joins on this same column.
            Map(x => x.AgentIdentifier).CustomType(typeof(StringBackedGuidUserType)).Not.Nullable().Unique();
            Map(x => x.GeneratedHash);
            Map(x => x.DuplicationReason);
            Map(x => x.SavedHash);
            Map(x => x.NetworkCards);
            Map(x => x.MachineName);
            Map(x => x.IpAddress);
            Map(x => x.NetworkAddress);
            Map(x => x.MacAddress);
            Map(x => x.Dhcp);
            Map(x => x.DeviceAgentVersion);
            Map(x => x.PlatformVersion);
            Map(x => x.DotNetFrameworkVersion);
            Map(x => x.ProfilVersion);
            Map(x => x.ImageVersion);
            Map(x => x.WriteFilterState);
            Map(x => x.WriteFilterType);            
            Map(x => x.DefaultShell);
            Map(x => x.IsInPersistance);
            Map(x => x.IsLocalServer);
            Map(x => x.AgentStartDate).AsUtcDateTime();
            Map(x => x.DeviceStartDate).CustomType<NullableUTCDateTimeTypeConverter>();
            Map(x => x.AgentUrl);
            Map(x => x.WriteFiltersAvailable);
            Map(x => x.Domain);
            Map(x => x.AvailableFeatures).CustomType<Miletia.Common.Agent.AgentFeatures>().Not.Nullable();
            Map(x => x.RebootRequired);
            Map(x => x.OsLanguage);
            Map(x => x.SystemDateTime).CustomDateTime();
            Map(x => x.LastUpdateSystemDate).CustomDateTime();
            Map(x => x.CurrentTimeZone);
            Map(x => x.SynchronisationPort);
            Map(x => x.EnlistmentPort);
            Map(x => x.PulseDelay);
            Map(x => x.InventoryEnabled);
            Map(x => x.HelloSleepMax);
            Map(x => x.Tag1);
            Map(x => x.Tag2);
            Map(x => x.Tag3);
            Map(x => x.Tag4);
            Map(x => x.Tag5);
            Map(x => x.TagAuto1);
            Map(x => x.TagAuto1Command);
            Map(x => x.TagAuto2);
            Map(x => x.TagAuto2Command);
            Map(x => x.TagAuto3);
            Map(x => x.TagAuto3Command);
            Map(x => x.TagAuto4);
            Map(x => x.TagAuto4Command);
            Map(x => x.TagAuto5);
            Map(x => x.TagAuto5Command);
            Map(x => x.FtpAddress);
            Map(x => x.FtpPort);
            Map(x => x.FtpLogin);
            Map(x => x.FtpPassword);
            Map(x => x.FtpPath);
            Map(x => x.FtpUpdateAutoEnabled);
            Map(x => x.FtpAction);
            Map(x => x.VncHost);
            Map(x => x.VncPort);
            Map(x => x.VncPassword);
            Map(x => x.VncServerState);
            Map(x => x.VncPasswordAccessEnable);
            Map(x => x.VncPasswordAccess);
            Map(x => x.VncPasswordAdminEnable);
            Map(x => x.VncPasswordAdmin);
            Map(x => x.VncUserPrompt);
            Map(x => x.VncEnable);
            Map(x => x.VncCanConfigure);            
            Map(x => x.VncProxyCommandExecuted);
            Map(x => x.UserAccount);
            Map(x => x.UserPassword);
            Map(x => x.UserPasswordCannotChange);
            Map(x => x.UserPasswordNeverExpires);
            Map(x => x.UserChangePassword);
            Map(x => x.UserChangePasswordAtLogon);            
            Map(x => x.UserDisabled);
            Map(x => x.UsbStorageDisable);
            Map(x => x.UsbStorageReadOnly);
            Map(x => x.RamDriveLetter);
            Map(x => x.RamDriveSize);
            Map(x => x.RamDriveSuccess);
            Map(x => x.WallpaperName);
            Map(x => x.WallpaperPosition);
            // Wallpaper and boot screen resources are owned by the agent: they are loaded eagerly
            // and deleted when the agent is deleted.
            References(x => x.WallpaperResources).Column("WallpaperResources_Id").Cascade.All().Not.LazyLoad();
            Map(x => x.BootscreenName);
            References(x => x.BootscreenResources).Column("BootscreenResources_Id").Cascade.All().Not.LazyLoad();
            Map(x => x.ProxyEnable);
            Map(x => x.ProxyServer);
            Map(x => x.ProxyPort);
            Map(x => x.ProxyOverrideLocal);
            // AllDeleteOrphan deletes a child row as soon as it is removed from the collection,
            // not only when the agent is deleted.
            HasMany<ApplicationProfilPoco>(l => l.Connections).KeyColumn("agent_Id").Cascade.AllDeleteOrphan().LazyLoad();
            HasMany<DeviceUserPoco>(l => l.DeviceUsers).KeyColumn("agent_Id").Cascade.AllDeleteOrphan().LazyLoad();            
            // wp_network also holds the inventory's networks, which have no agent_Id, so this key
            // stays nullable.
            HasMany<NetworkPoco>(l => l.Networks).KeyColumn("agent_Id").Cascade.AllDeleteOrphan().Not.LazyLoad();
            Map(x => x.KeyboardLanguage);
            Map(x => x.KeyboardRepeatDelay);
            Map(x => x.KeyboardRepeatRate);
            Map(x => x.KeyboardCursorBlinkRate);
            Map(x => x.MouseRightHand);
            Map(x => x.MouseDblClickSpeed);
            Map(x => x.MouseCursorSpeed);
            Map(x => x.MouseCursorShadow);
            Map(x => x.MouseHideCursorWhenTyping);
            // The current display is a separate reference through Display_Id, apart from the
            // Displays collection keyed by agent_Id; both cascade from the agent.
            References(x => x.DisplayCurrent).Column("Display_Id").Cascade.All().Not.LazyLoad();
            // Not.KeyNullable writes agent_Id in the child's own INSERT, so display rows never
            // exist without an owning agent.
            HasMany(l => l.Displays).KeyColumn("agent_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad();
            Map(x => x.AutologonAutoAdminLogon);
            Map(x => x.AutologonDefaultDomain);
            Map(x => x.AutologonDefaultUserName);
            HasMany(l => l.UserRestrictions).KeyColumn("agent_Id").Cascade.AllDeleteOrphan().LazyLoad();            
            Map(x => x.ScreenSaverCurrent);
            Map(x => x.ScreenSaverIsEnabled);
            Map(x => x.ScreenSaverTimeout);
            HasMany(l => l.ScreenSavers).KeyColumn("agent_Id").Cascade.AllDeleteOrphan().LazyLoad();
            // The inventory is fetched with every agent load and is saved and deleted along with
            // it.
            References(o => o.Inventory).Column("Inventory_Id").Cascade.All().Not.LazyLoad();
            Map(x => x.LastInventory).AsUtcDateTime();
            HasMany(l => l.WriteFilters).KeyColumn("agent_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad();
            Map(x => x.CertificateSecondSerialNumber);
            Map(x => x.NTPEnabled);
            Map(x => x.NTPNames);
            // Agents and plugins share the join table wp_plugin_agent_plugin. SaveUpdate cascades
            // saves only, so deleting an agent removes its join rows but leaves the plugin rows in
            // place.
            HasManyToMany<PluginAgentPoco>(x => x.Plugins).Table("wp_plugin_agent_plugin").ParentKeyColumn("Agent_Id").ChildKeyColumn("Plugin_Agent_Id").Cascade.SaveUpdate();            
            References(x => x.DeviceHealth).Column("DeviceHealth_Id").Cascade.All().Not.LazyLoad();
            References(x => x.DeviceSecurity).Column("DeviceSecurity_Id").Cascade.All().Not.LazyLoad();
            Map(x => x.RepeaterID);
            // Like displays and write filters, remote services must always carry agent_Id, and
            // each one is deleted when it leaves the collection.
            HasMany(x => x.RemoteServices).KeyColumn("agent_Id").Not.KeyNullable().Cascade.AllDeleteOrphan().LazyLoad();
            // The firewall follows the same ownership as device health and security, but it is
            // loaded lazily, unlike those two.
            References(x => x.Firewall).Column("Firewall_Id").Cascade.All().LazyLoad();
            Map(x => x.GlpiComputerId);
        }
    }
}
