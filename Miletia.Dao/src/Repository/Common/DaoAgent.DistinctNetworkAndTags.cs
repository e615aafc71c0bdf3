/*
 * Returns the distinct values held in single columns of the agent, network, BIOS and motherboard
 * records, each method running one NHibernate QueryOver on the session and reading the results as
 * strings. Every method except GetAllDistinctBiosVersion pushes DISTINCT and its filter into one
 * SQL statement and drops rows holding the literal text "null". The tag, agent domain, platform
 * version, BIOS manufacturer and motherboard methods also drop the empty string. The methods share
 * nothing but the session and can be called in any order, and no query adds an ordering, so
 * results come back in whatever order the database returns them.
 */
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Data;
using NHibernate.Transform;
using System.Net;


namespace Miletia.Dao.Repository.Common
{
    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {

        /// <summary>
        /// The filter compares against the text "null", not SQL NULL, but under SQL three-valued
        /// logic a NULL column also fails that test, so real NULLs are excluded too; empty strings
        /// are kept here.
        /// </summary>
        public virtual IList<string> GetAllDistinctBiosModel()
        {
            // Placing Where after Select still yields a single statement with the condition in its
            // WHERE clause, because QueryOver assembles the clauses itself.
            return session.QueryOver<BiosPoco>().Select(Projections.Distinct(Projections.Property<BiosPoco>(x => x.Model)))
                 .Where(x => x.Model != "null")
                 .List<string>();
        }
        /// <summary>
        /// Reads the agent table rather than BIOS records; an empty version string survives the
        /// filter and appears as one entry.
        /// </summary>
        public virtual IList<string> GetAllDistinctDAVersion()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.DeviceAgentVersion)))
                .Where(x => x.DeviceAgentVersion != "null")
                .List<string>();
        }

        /// <summary>
        /// Example: NetworkAddress values "X", "X", "null" and NULL return the one-item list ["X"].
        /// </summary>
        public virtual IList<string> GetAllDistinctNetworkAddress()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.NetworkAddress)))
                 .Where(x => x.NetworkAddress != "null")
                 .List<string>();
        }


        /// <summary>
        /// Reads MacAddress from NetworkPoco, not the MacAddress on AgentPoco that
        /// GetAllDistinctMacAddress returns, so the two lists can differ.
        /// </summary>
        public virtual IList<string> GetAllDistinctNetworkMacAddress()
        {
            return session.QueryOver<NetworkPoco>().Select(Projections.Distinct(Projections.Property<NetworkPoco>(x => x.MacAddress)))
                 .Where(x => x.MacAddress != "null")
                 .List<string>();
        }
        /// <summary>
        /// Empty adapter names are not filtered, unlike in the tag methods below.
        /// </summary>
        public virtual IList<string> GetAllDistinctNetworkAdapterName()
        {
            return session.QueryOver<NetworkPoco>().Select(Projections.Distinct(Projections.Property<NetworkPoco>(x => x.AdapterName)))
                 .Where(x => x.AdapterName != "null")
                 .List<string>();
        }
        /// <summary>
        /// Primary DNS only; GetAllDistinctNetwork_DnsSecondary reads the secondary column
        /// separately.
        /// </summary>
        public virtual IList<string> GetAllDistinctNetworkDns()
        {
            return session.QueryOver<NetworkPoco>().Select(Projections.Distinct(Projections.Property<NetworkPoco>(x => x.Dns)))
                 .Where(x => x.Dns != "null")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctNetwork_DnsSecondary()
        {
            return session.QueryOver<NetworkPoco>().Select(Projections.Distinct(Projections.Property<NetworkPoco>(x => x.DnsSecondary)))
                 .Where(x => x.DnsSecondary != "null")
                 .List<string>();
        }

        /// <summary>
        /// Reads NetworkPoco.Domain and keeps empty strings, unlike GetAllDistinctDomain, which
        /// reads AgentPoco.Domain and drops them.
        /// </summary>
        public virtual IList<string> GetAllDistinctNetwork_Domain()
        {
            return session.QueryOver<NetworkPoco>().Select(Projections.Distinct(Projections.Property<NetworkPoco>(x => x.Domain)))
                 .Where(x => x.Domain != "null")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctNetwork_GateWay()
        {
            return session.QueryOver<NetworkPoco>().Select(Projections.Distinct(Projections.Property<NetworkPoco>(x => x.Gateway)))
                 .Where(x => x.Gateway != "null")
                 .List<string>();
        }

        /// <summary>
        /// Like the other network methods, this filters only the "null" text, so an empty status
        /// appears as its own entry.
        /// </summary>
        public virtual IList<string> GetAllDistinctNetwork_IpStatus()
        {
            return session.QueryOver<NetworkPoco>().Select(Projections.Distinct(Projections.Property<NetworkPoco>(x => x.IpStatus)))
                 .Where(x => x.IpStatus != "null")
                 .List<string>();
        }
        public virtual IList<string> GetAllDistinctNetwork_Netmask()
        {
            return session.QueryOver<NetworkPoco>().Select(Projections.Distinct(Projections.Property<NetworkPoco>(x => x.Netmask)))
                 .Where(x => x.Netmask != "null")
                 .List<string>();
        }
        public virtual IList<string> GetAllDistinctNetwork_SettingId()
        {
            return session.QueryOver<NetworkPoco>().Select(Projections.Distinct(Projections.Property<NetworkPoco>(x => x.SettingId)))
                 .Where(x => x.SettingId != "null")
                 .List<string>();
        }

        /// <summary>
        /// Speed is compared to a string literal and read with List&lt;string&gt;, so its values
        /// come back as stored text, not as numbers.
        /// </summary>
        public virtual IList<string> GetAllDistinctNetwork_Speed()
        {
            return session.QueryOver<NetworkPoco>().Select(Projections.Distinct(Projections.Property<NetworkPoco>(x => x.Speed)))
                 .Where(x => x.Speed != "null")
                 .List<string>();
        }

        /// <summary>
        /// The machine name, IP address and MAC address methods below all read AgentPoco columns.
        /// </summary>
        public virtual IList<string> GetAllDistinctMachineName()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.MachineName)))
                 .Where(x => x.MachineName != "null")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctIpAddress()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.IpAddress)))
                 .Where(x => x.IpAddress != "null")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctMacAddress()
        {
            // The DISTINCT here compares values with the database's own equality rules, so entries
            // differing only in case may or may not merge depending on the column collation.
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.MacAddress)))
                 .Where(x => x.MacAddress != "null")
                 .List<string>();
        }

        /// <summary>
        /// The And adds a second condition, so both "null" and "" are excluded; example: Tag1
        /// values "A", "A", "", "null" and NULL return ["A"].
        /// </summary>
        public virtual IList<string> GetAllDistinctTag1()
        {
            // Where and And are joined with AND in SQL, so a row must pass both tests to be
            // returned.
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.Tag1)))
                 .Where(x => x.Tag1 != "null").And(x => x.Tag1 != "")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctTag2()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.Tag2)))
                 .Where(x => x.Tag2 != "null").And(x => x.Tag2 != "")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctTag3()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.Tag3)))
                 .Where(x => x.Tag3 != "null").And(x => x.Tag3 != "")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctTag4()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.Tag4)))
                 .Where(x => x.Tag4 != "null").And(x => x.Tag4 != "")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctTag5()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.Tag5)))
                 .Where(x => x.Tag5 != "null").And(x => x.Tag5 != "")
                 .List<string>();
        }

        /// <summary>
        /// The TagAuto columns use the same two-condition filter as Tag1 to Tag5.
        /// </summary>
        public virtual IList<string> GetAllDistinctTagAuto1()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.TagAuto1)))
                 .Where(x => x.TagAuto1 != "null").And(x => x.TagAuto1 != "")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctTagAuto2()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.TagAuto2)))
                 .Where(x => x.TagAuto2 != "null").And(x => x.TagAuto2 != "")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctTagAuto3()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.TagAuto3)))
                 .Where(x => x.TagAuto3 != "null").And(x => x.TagAuto3 != "")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctTagAuto4()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.TagAuto4)))
                 .Where(x => x.TagAuto4 != "null").And(x => x.TagAuto4 != "")
                 .List<string>();
        }

        public virtual IList<string> GetAllDistinctTagAuto5()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.TagAuto5)))
                 .Where(x => x.TagAuto5 != "null").And(x => x.TagAuto5 != "")
                 .List<string>();
        }

        /// <summary>
        /// Reads AgentPoco.Domain and, unlike GetAllDistinctNetwork_Domain, also drops empty
        /// strings.
        /// </summary>
        public virtual IList<string> GetAllDistinctDomain()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.Domain)))
                 .Where(x => x.Domain != "null").And(x => x.Domain != "")
                 .List<string>();
        }
        /// <summary>
        /// Same two-condition filter as the tag methods.
        /// </summary>
        public virtual IList<string> GetAllDistinctPlatformVersion()
        {
            return session.QueryOver<AgentPoco>().Select(Projections.Distinct(Projections.Property<AgentPoco>(x => x.PlatformVersion)))
                 .Where(x => x.PlatformVersion != "null").And(x => x.PlatformVersion != "")
                 .List<string>();
        }
        /// <summary>
        /// Unlike the other methods, only IS NOT NULL runs in SQL. The query fetches one value per
        /// BIOS record, and empty strings and duplicates are then removed in memory with LINQ, so
        /// the text "null" is returned like any other value. LINQ Distinct uses ordinal,
        /// case-sensitive equality, so "v1" and "V1" both remain.
        /// </summary>
        public virtual IList<string> GetAllDistinctBiosVersion()
        {
            // Comparing x.Version to the null reference becomes an IS NOT NULL test rather than a
            // text comparison; the LINQ Where and Distinct run on the loaded list, and ToList
            // turns their lazy result into a concrete list.
            return session.QueryOver<BiosPoco>().Select(x => x.Version).Where(x => x.Version != null).List<string>().Where(x => x != string.Empty).Distinct().ToList();
        }
        /// <summary>
        /// Back to a SQL-side DISTINCT with both the "null" and "" exclusions.
        /// </summary>
        public virtual IList<string> GetAllDistinctBiosManufacturer()
        {
            return session.QueryOver<BiosPoco>().Select(Projections.Distinct(Projections.Property<BiosPoco>(x => x.Manufacturer)))
                 .Where(x => x.Manufacturer != "null").And(x => x.Manufacturer != "")
                 .List<string>();
        }
        /// <summary>
        /// Reads MotherboardPoco rather than BIOS or agent records, with the same two-condition
        /// filter.
        /// </summary>
        public virtual IList<string> GetAllDistinctMotherboardModel()
        {
            return session.QueryOver<MotherboardPoco>().Select(Projections.Distinct(Projections.Property<MotherboardPoco>(x => x.Model)))
                 .Where(x => x.Model != "null").And(x => x.Model != "")
                 .List<string>();
        }
        /// <summary>
        /// Same pattern as GetAllDistinctMotherboardModel, applied to the manufacturer column.
        /// </summary>
        public virtual IList<string> GetAllDistinctMotherboardManufacturer()
        {
            return session.QueryOver<MotherboardPoco>().Select(Projections.Distinct(Projections.Property<MotherboardPoco>(x => x.Manufacturer)))
                 .Where(x => x.Manufacturer != "null").And(x => x.Manufacturer != "")
                 .List<string>();
        }
    }
}
