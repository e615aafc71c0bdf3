/*
 * Maps the agent identity record onto wp_agent_identity, with its computer, disk drives and
 * network cards in three child tables. Child rows are saved and removed along with the identity
 * through cascades. Identities link to each other through a join table that has no cascade. Orphan
 * is worked out in SQL each time the identity is loaded rather than stored.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Identity;
using Miletia.Dao.Utils;
using System.Linq;

namespace Miletia.Dao.Mapping.Identity {
  public class AgentIdentityMap : ClassMap<AgentIdentityPoco> {
    internal const string suffixe = "agent_identity";
    public AgentIdentityMap() {
      Table("wp_agent_identity");
      Id(x => x.Id);

      Map(x => x.AgentIdentifier).CustomType<StringBackedGuidUserType>().Not.Nullable().Unique().Index("agent_identity_AgentIdentifier");

      // Each network card row carries a non-null AgentIdentity_Id. AllDeleteOrphan deletes a card
      // once it leaves this collection or when the identity itself is deleted. Disk drives below
      // follow the same rule.
      HasMany(x => x.NetworkCards).KeyColumn("AgentIdentity_Id").Not.KeyNullable().Cascade.AllDeleteOrphan();
      Map(x => x.SecurityIdentifier).CustomType<StringBackedGuidUserType>().Not.Nullable().Index("agent_identity_SecurityIdentifier");
      References(x => x.Computer).Column("Computer_Id").Cascade.All();
      Map(x => x.Motherboard);
      Map(x => x.Bios);
      HasMany(x => x.DiskDrives).KeyColumn("AgentIdentity_Id").Not.KeyNullable().Cascade.AllDeleteOrphan();
      Map(x => x.Hostname);
      Map(x => x.IpAddress);
      Map(x => x.MacAddress);
      Map(x => x.AgentVersion);
      Map(x => x.Failure);
      Map(x => x.Unenrolled).Default("0").Not.Nullable();
      Map(x => x.Removed).Default("0").Not.Nullable();
      // Matches writes only the link rows in wp_agent_identity_match. With no cascade, matched
      // identities are neither saved nor deleted along with this one.
      HasManyToMany(x => x.Matches)
      .Table("wp_agent_identity_match")
      .ParentKeyColumn("AgentIdentity_Id")
      .ChildKeyColumn("AgentIdentityMatch_Id")
      .Cascade.None();

      SchemaUtils.CustomDateTime(Map(x => x.FirstViewDateTime)).Not.Nullable();
      SchemaUtils.CustomDateTime(Map(x => x.LastViewDateTime)).Not.Nullable();
      // Orphan is read back as a count. The outer join keeps this identity's row only when no
      // wp_agent row shares its AgentIdentifier, so the value is 1 for an identity with no agent
      // and 0 otherwise.
      Map(x => x.Orphan).Formula(@"(
                SELECT count(agent_identity.AgentIdentifier)
                FROM wp_agent_identity agent_identity
                LEFT OUTER JOIN wp_agent agent on agent_identity.AgentIdentifier = agent.AgentIdentifier
                WHERE agent_identity.Id = Id
                AND agent.Id IS NULL
            )");
    }
  }

  public class ComputerIdentityMap : ClassMap<ComputerIdentityPoco> {
    private const string suffixe = "agent_identity_computer";
    public ComputerIdentityMap() {
      Table("wp_agent_identity_computer");
      Id(x => x.Id);
      Map(x => x.Manufacturer);
      Map(x => x.Model);
      Map(x => x.OperatingSystem);
    }
  }

  public class DiskDriveIdentityMap : ClassMap<DiskDrivePoco> {
    private const string suffixe = "agent_identity_disk_drive";
    public DiskDriveIdentityMap() {
      Table("wp_agent_identity_disk_drive");
      Id(x => x.Id);
      Map(x => x.Model);
      Map(x => x.SerialNumber);
    }
  }

  public class NetworkCardIdentityMap : ClassMap<NetworkCardIdentityPoco> {
    private const string suffixe = "agent_identity_network_card";
    public NetworkCardIdentityMap() {
      Table("wp_agent_identity_network_card");
      Id(x => x.Id);
      Map(x => x.Name);
      Map(x => x.IPv4Address);
      Map(x => x.IPv6Address);
      Map(x => x.MacAddress);
      Map(x => x.Type);
    }
  }
}
