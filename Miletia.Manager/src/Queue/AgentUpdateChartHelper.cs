/*
 * Builds chart data that splits a user's agents by update status, and maps an update category back
 * to the matching agent ids. For Windows and Linux it reads per-version agent counts from the
 * agent DAO, compares each parsable version string with the update version held by
 * AgentUpdateEngine, and adds a failure count from the update-status DAO. For VNC it compares
 * installed versions with the VncDownloaderEngine version. Each chart is built as four parallel
 * lists appended in a fixed order, with zero-count slices left out. Every DAO is created from the
 * caller's factory and transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.RemoteServices;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Manager.Queue;

public class AgentUpdateChartHelper
{
    /// <summary>
    /// These strings are the values placed in ChartDataJson.Colors, one for each slice.
    /// </summary>
    public const string lightGreen = "lightGreen";
    public const string orangeRed = "orangered";
    public const string red = "red";
    public const string orange = "orange";
    public const string grey = "grey";
    public const string lightGrey = "lightGrey";

    /// <summary>
    /// Returns agent ids for one chart slice, using the same version comparison as the OS charts so
    /// that the ids match the slice counts.
    /// </summary>
    public static IList<int> GetAgentIdsForUpdateCategory(DaoFactory daoFactory, DaoTransaction transaction,
        UserPoco user, OSFamily osFamily, Version updateVersion, AgentUpdateCategory category)
    {
        // Failed updates come from the update-status DAO, so this branch runs even when
        // updateVersion is null.
        if (category == AgentUpdateCategory.UpdateFailed)
        {
            var daoUpdateStatus = daoFactory.CreateDaoAgentUpdateStatus(transaction);
            return osFamily == OSFamily.Windows
                ? daoUpdateStatus.GetWindowsAgentsIdWithFailure(user)
                : daoUpdateStatus.GetLinuxAgentsIdWithFailure(user);
        }

        // Past this point only UpToDate and NotUpToDate are served; any other category, or a
        // missing update version, yields an empty list.
        if (updateVersion == null || category != AgentUpdateCategory.UpToDate &&
            category != AgentUpdateCategory.NotUpToDate)
        {
            return Array.Empty<int>();
        }

        var agentDao = daoFactory.CreateDaoAgent(transaction);
        var versions = osFamily == OSFamily.Windows
            ? agentDao.GetAllWindowsAgentVersions(user)
            : agentDao.GetAllLinuxAgentVersions(user);

        // Rows whose version string does not parse are dropped from both categories. With
        // updateVersion 2.1.0, "2.0.5" goes to NotUpToDate, "2.1.0" and "3.0" go to UpToDate, and
        // "beta" goes nowhere.
        var versionsFiltered = versions.Where(x => Version.TryParse(x.Version, out var agentVersion) &&
                                                   (category == AgentUpdateCategory.UpToDate
                                                       ? agentVersion >= updateVersion
                                                       : agentVersion < updateVersion)).Select(x => x.Version)
            .ToArray();
        // The matching version strings, not agent ids, are passed on; the DAO resolves them to ids
        // for this OS.
        return agentDao.GetAgentIdsForAutomaticUpdateVersions(user, osFamily, versionsFiltered);
    }

    /// <summary>
    /// Without a known Windows update version, an empty chart that still has its title is returned.
    /// </summary>
    public static ChartDataJson GetAutomaticUpdatesDataForWindowsAgentUpdate(DaoFactory daoFactory,
        DaoTransaction daoTransaction, UserPoco user)
    {
        var updateVersion = AgentUpdateEngine.Instance.WindowsVersion;
        if (updateVersion == null)
        {
            return new ChartDataJson
            {
                Data = Array.Empty<int>(),
                Colors = Array.Empty<string>(),
                Labels = Array.Empty<string>(),
                Categories = Array.Empty<AgentUpdateCategory>(),
                Title = Localization.Instance["Tasks_details"]
            };
        }

        // The four lists stay in step: index i in each one describes the same slice, and a skipped
        // slice shifts every later index.
        IList<int> data = new List<int>();
        IList<string> cssClasses = new List<string>();
        IList<string> labels = new List<string>();
        IList<AgentUpdateCategory> updateCategories = new List<AgentUpdateCategory>();

        var failureDao = daoFactory.CreateDaoAgentUpdateStatus(daoTransaction);

        var versions = daoFactory.CreateDaoAgent(daoTransaction).GetAllWindowsAgentVersions(user);

        // Sums Count over the rows whose version parses and that pass the predicate. Rows with
        // unparsable versions add 0 to every slice.
        int GetAgentCount(Func<VersionDetails, bool> predicate) => versions.Sum(x =>
            Version.TryParse(x.Version, out var agentVersion) && predicate(x) ? x.Count : 0);

        // Example with update version 2.1.0 and rows ("2.0.5", 3), ("2.1.0", 5), ("x", 1): this
        // gives 5, the NotUpToDate slice gives 3, and "x" is counted in neither.
        var updatedAgents = GetAgentCount(x => Version.TryParse(x.Version, out var agentVersion) && (agentVersion >= updateVersion));
        if (updatedAgents > 0)
        {
            data.Add(updatedAgents);
            updateCategories.Add(AgentUpdateCategory.UpToDate);
            cssClasses.Add(lightGreen);
            labels.Add(Localization.Instance["Options_AutomaticUpdates_Agent_Chart_Updated"]);
        }

        var notUpdatedAgents = GetAgentCount(x => Version.TryParse(x.Version, out var agentVersion) && (agentVersion < updateVersion));
        if (notUpdatedAgents > 0)
        {
            data.Add(notUpdatedAgents);
            updateCategories.Add(AgentUpdateCategory.NotUpToDate);
            cssClasses.Add(orangeRed);
            labels.Add(Localization.Instance["Options_AutomaticUpdates_Agent_Chart_NotUpdated"]);
        }

        // Failures are counted by a separate DAO call and are added as their own slice; the
        // version slices above are not reduced by this number. With the example counts and 2
        // failures, Data is [5, 3, 2].
        var failures = (int)failureDao.CountWindowsAgentsWithFailure(user);
        if (failures > 0)
        {
            data.Add(failures);
            updateCategories.Add(AgentUpdateCategory.UpdateFailed);
            cssClasses.Add(red);
            labels.Add(Localization.Instance["Options_AutomaticUpdates_Agent_Chart_UpdateFailed"]);
        }

        return new ChartDataJson
        {
            Data = data.ToArray(),
            Colors = cssClasses.ToArray(),
            Labels = labels.ToArray(),
            Categories = updateCategories.ToArray(),
            Title = Localization.Instance["Tasks_details"]
        };
    }

    /// <summary>
    /// Mirrors the Windows chart, but uses the Linux update version and the Linux version and
    /// failure queries, so both charts share slice order, colours and labels.
    /// </summary>
    public static ChartDataJson GetAutomaticUpdatesDataForLinuxAgentUpdate(DaoFactory daoFactory,
        DaoTransaction daoTransaction, UserPoco user)
    {
        var updateVersion = AgentUpdateEngine.Instance.LinuxVersion;
        if (updateVersion == null)
        {
            return new ChartDataJson
            {
                Data = Array.Empty<int>(),
                Colors = Array.Empty<string>(),
                Labels = Array.Empty<string>(),
                Categories = Array.Empty<AgentUpdateCategory>(),
                Title = Localization.Instance["Tasks_details"]
            };
        }

        IList<int> data = new List<int>();
        IList<string> cssClasses = new List<string>();
        IList<string> labels = new List<string>();
        IList<AgentUpdateCategory> updateCategories = new List<AgentUpdateCategory>();

        var failureDao = daoFactory.CreateDaoAgentUpdateStatus(daoTransaction);

        var versions = daoFactory.CreateDaoAgent(daoTransaction).GetAllLinuxAgentVersions(user);

        int GetAgentCount(Func<VersionDetails, bool> predicate) => versions.Sum(x =>
            Version.TryParse(x.Version, out var agentVersion) && predicate(x) ? x.Count : 0);

        var updatedAgents = GetAgentCount(x => Version.TryParse(x.Version, out var agentVersion) && (agentVersion >= updateVersion));
        if (updatedAgents > 0)
        {
            data.Add(updatedAgents);
            updateCategories.Add(AgentUpdateCategory.UpToDate);
            cssClasses.Add(lightGreen);
            labels.Add(Localization.Instance["Options_AutomaticUpdates_Agent_Chart_Updated"]);
        }

        // Agents below the Linux update version; as above, unparsable rows are excluded.
        var notUpdatedAgents = GetAgentCount(x => Version.TryParse(x.Version, out var agentVersion) && (agentVersion < updateVersion));
        if (notUpdatedAgents > 0)
        {
            data.Add(notUpdatedAgents);
            updateCategories.Add(AgentUpdateCategory.NotUpToDate);
            cssClasses.Add(orangeRed);
            labels.Add(Localization.Instance["Options_AutomaticUpdates_Agent_Chart_NotUpdated"]);
        }

        var failures = (int)failureDao.CountLinuxAgentsWithFailure(user);
        if (failures > 0)
        {
            data.Add(failures);
            updateCategories.Add(AgentUpdateCategory.UpdateFailed);
            cssClasses.Add(red);
            labels.Add(Localization.Instance["Options_AutomaticUpdates_Agent_Chart_UpdateFailed"]);
        }

        return new ChartDataJson
        {
            Data = data.ToArray(),
            Colors = cssClasses.ToArray(),
            Labels = labels.ToArray(),
            Categories = updateCategories.ToArray(),
            Title = Localization.Instance["Tasks_details"]
        };
    }

    /// <summary>
    /// Unlike the OS charts, there is no early return here: the comparison target is
    /// VncDownloaderEngine.VersionNumber64bit.
    /// </summary>
    public static ChartDataJson GetAutomaticUpdatesForVncData(DaoFactory daoFactory, DaoTransaction daoTransaction,
        UserPoco user)
    {
        IList<int> data = new List<int>();
        IList<string> cssClasses = new List<string>();
        IList<string> labels = new List<string>();
        IList<AgentUpdateCategory> updateCategories = new List<AgentUpdateCategory>();

        var vncDetails = daoFactory.CreateDaoRemoteServices(daoTransaction).GetVncUpdateCounts(user);
        // Rows without the feature count as not installed, whatever version they report.
        var agentsWithNoVnc = vncDetails.Where(x => !x.FeatureInstalled).Sum(x => x.Count);
        var latestVersion = VncDownloaderEngine.VersionNumber64bit;
        // Up-to-date means exact equality with the latest version, not an ordered comparison.
        var agentsWithLatestVnc = vncDetails.Where(x => x.FeatureInstalled && x.Version == latestVersion)
            .Sum(x => x.Count);
        if (agentsWithLatestVnc > 0)
        {
            data.Add(agentsWithLatestVnc);
            updateCategories.Add(AgentUpdateCategory.UpToDate);
            cssClasses.Add(lightGreen);
            labels.Add(Localization.Instance["Options_AutomaticUpdates_VNC_Chart_UpToDate"]);
        }

        // Any installed version that differs from the latest counts as outdated, including one
        // that is newer.
        var agentsWithOldVnc = vncDetails.Where(x => x.FeatureInstalled && x.Version != latestVersion).Sum(x => x.Count);
        if (agentsWithOldVnc > 0)
        {
            data.Add(agentsWithOldVnc);
            updateCategories.Add(AgentUpdateCategory.NotUpToDate);
            cssClasses.Add(orangeRed);
            labels.Add(Localization.Instance["Options_AutomaticUpdates_VNC_Chart_Outdated"]);
        }

        // Although computed first, not-installed is appended last, so slice order is UpToDate,
        // NotUpToDate, NotInstalled.
        if (agentsWithNoVnc > 0)
        {
            data.Add(agentsWithNoVnc);
            updateCategories.Add(AgentUpdateCategory.NotInstalled);
            cssClasses.Add(grey);
            labels.Add(Localization.Instance["Options_AutomaticUpdates_VNC_Chart_NotInstalled"]);
        }

        return new ChartDataJson
        {
            Data = data.ToArray(),
            Colors = cssClasses.ToArray(),
            Labels = labels.ToArray(),
            Categories = updateCategories.ToArray(),
            Title = Localization.Instance["Tasks_details"]
        };
    }
}
