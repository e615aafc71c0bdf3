/*
 * Keeps Windows Update records in a LiteDB-backed store by supplying the two overrides DaoBase
 * requires: FindPredicate picks the stored record that corresponds to an Update model, and Load
 * copies the model's fields onto a WindowsUpdatePoco. Several model values are converted into
 * storage-friendly forms as they are copied.
 */
using Miletia.Common.Dao;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;
using System;
using System.Linq;
using LiteDB;

namespace Miletia.PatchManagement.Dao
{
    public class DaoWindowsUpdate : DaoBase<WindowsUpdatePoco, Update>
    {
        public DaoWindowsUpdate(ILiteDatabase database) : base(database)
        {
        }

        /// <summary>
        /// Stored records are matched on Identifier alone, so any two models with the same
        /// Identifier resolve to the same stored record, whatever their other fields hold.
        /// </summary>
        protected override ILiteQueryable<WindowsUpdatePoco> FindPredicate(ILiteQueryable<WindowsUpdatePoco> query, Update model)
        {
            return query.Where(x => x.Identifier == model.Identifier);
        }

        /// <summary>
        /// Overwrites every mapped field of the given poco from the model, so values from an
        /// earlier load do not carry over for these fields.
        /// </summary>
        protected override void Load(Update model, ref WindowsUpdatePoco poco)
        {
            poco.Identifier = model.Identifier;
            poco.AutoSelect = model.AutoSelectOnWebSites;
            // Each category is reduced to its identifier rendered as text. A null Categories stays
            // null rather than becoming an empty array.
            poco.Categories = model.Categories?.Select(x => $"{x.Identifier}").ToArray();
            poco.DeploymentAction = model.DeploymentAction;
            poco.Description = model.Description;
            poco.IsDownloaded = model.IsDownloaded;
            poco.IsInstalled = model.IsInstalled;
            poco.IsMandatory = model.IsMandatory;
            poco.IsUninstallable = model.IsUninstallable;
            poco.KBArticles = model.KBArticles;
            // Normalised to UTC before storing, so values taken from machines in different time
            // zones compare on one scale.
            poco.LastDeploymentChangeTime = model.LastDeploymentChangeTime.ToUniversalTime();
            // Stored as a long; Convert.ToInt64 throws if the value cannot be represented as one.
            poco.MaxDownloadSize = Convert.ToInt64(model.MaxDownloadSize);
            // Keeps each URL exactly as it was given (OriginalString), not a normalised form.
            poco.MoreInfoUrls = model.MoreInfoUrls?.Select(x => x.OriginalString).ToArray();
            poco.RebootRequired = model.RebootRequired;
            poco.IsPresent = model.IsPresent;
            poco.Title = model.Title;
            poco.Type = model.Type;
            poco.AutoDownload = model.AutoDownload;
            poco.AutoSelection = model.AutoSelection;
            poco.Cves = model.CommonVulnerabilitiesAndExposures;
            poco.InstallationCanRequestUserInput = model.InstallationCanRequestUserInput;
            poco.InstallationImpact = model.InstallationImpact;
            poco.InstallationRebootBehavior = model.InstallationRebootBehavior;
            poco.Severity = model.Severity;
            // Each superseded entry is stored as its string rendering; null stays null.
            poco.SupersededUpdates = model.SupersededUpdates?.Select(x => $"{x}").ToArray();
            poco.UninstallationCanRequestUserInput = model.UninstallationCanRequestUserInput;
            poco.UninstallationImpact = model.UninstallationImpact;
            poco.UninstallationRebootBehavior = model.UninstallationRebootBehavior;
            poco.Category = model.Category;
        }
    }
}
