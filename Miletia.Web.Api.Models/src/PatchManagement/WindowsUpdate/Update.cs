/*
 * Serializable description of one Windows Update with value equality. Every property is left out
 * of JSON when it holds its type's default (null, false, zero, Guid.Empty or the enum's zero
 * value), so such values come back as defaults when read. Equals compares every property except
 * Category, arrays element by element and Culture only by two-letter language name. The == and !=
 * operators and GetHashCode follow the same rules.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Miletia.Common.Api;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Common.Utils;

namespace Miletia.Web.Api.Models.PatchManagement.WindowsUpdate
{
	[Serializable]
	public class Update : IApiModel, IEquatable<Update>
	{
		// Public properties and methods

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public Guid Identifier { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Title { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Description { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Eula { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public Uri[] MoreInfoUrls { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public System.Globalization.CultureInfo Culture { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public Guid[] SupersededUpdates { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public DateTime LastDeploymentChangeTime { get; set; }
		/// <summary>
		/// A false value is not written to JSON and reads back as false.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool AutoSelectOnWebSites { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public Category[] Categories { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public DeploymentAction DeploymentAction { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool EulaAccepted { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool IsDownloaded { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool IsInstalled { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool IsMandatory { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool IsUninstallable { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public double MaxDownloadSize { get; set; }
		/// <summary>
		/// For a nullable bool the ignored default is null, so false is still written and stays
		/// distinct from unknown; the same holds for the other nullable properties.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool? RebootRequired { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool? IsPresent { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public AutoDownloadMode AutoDownload { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public AutoSelectionMode AutoSelection { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool InstallationCanRequestUserInput { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public InstallationImpact InstallationImpact { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public InstallationRebootBehavior InstallationRebootBehavior { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public UpdateType Type { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public MSRCSeverity Severity { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string[] CommonVulnerabilitiesAndExposures { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool? UninstallationCanRequestUserInput { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public InstallationImpact? UninstallationImpact { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public InstallationRebootBehavior? UninstallationRebootBehavior { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string[] KBArticles { get; set; }
		/// <summary>
		/// Category is neither compared by Equals nor mixed into GetHashCode, so two updates
		/// differing only here are equal.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public UpdateCategory Category { get; set; }

		// Equality methods and operators

		public static bool operator ==(Update self, Update other)
		{
			// Calls the static object.Equals. It returns true for the same reference or for two
			// nulls and false when only one side is null. Otherwise it calls the virtual
			// Equals(object) override, which ends in Equals(Update).
			return Equals(self, other);
		}

		public static bool operator !=(Update self, Update other)
		{
			// Negating == keeps the two operators consistent, including for null operands.
			return !(self == other);
		}

		public bool Equals(Update other)
		{
			// This uses the overloaded ==, which reaches static object.Equals and returns false
			// here without calling back into this method when other is null.
			if(other == null)
			{
				return false;
			}

			if(ReferenceEquals(this, other))
			{
				return true;
			}

			// Two null arrays match and one null never does, so null and an empty array differ.
			// Category shows no Equals override, so Categories match only when they hold the same
			// Category objects in the same order.
			bool categories = (Categories == null && other.Categories == null) || (Categories != null && other.Categories != null && Categories.SequenceEqual(other.Categories));
			bool supersededUpdates = (SupersededUpdates == null && other.SupersededUpdates == null) || (SupersededUpdates != null && other.SupersededUpdates != null && SupersededUpdates.SequenceEqual(other.SupersededUpdates));
			bool commonVulnerabilitiesAndExposures = (CommonVulnerabilitiesAndExposures == null && other.CommonVulnerabilitiesAndExposures == null) || (CommonVulnerabilitiesAndExposures != null && other.CommonVulnerabilitiesAndExposures != null && CommonVulnerabilitiesAndExposures.SequenceEqual(other.CommonVulnerabilitiesAndExposures));
			bool kBArticles = (KBArticles == null && other.KBArticles == null) || (KBArticles != null && other.KBArticles != null && KBArticles.SequenceEqual(other.KBArticles));
			bool moreInfoUrls = (MoreInfoUrls == null && other.MoreInfoUrls == null) || (MoreInfoUrls != null && other.MoreInfoUrls != null && MoreInfoUrls.SequenceEqual(other.MoreInfoUrls));
			// Only the two-letter language name is compared, so en-US and en-GB cultures are equal
			// because both yield en.
			bool culture = ((Culture == null && other.Culture == null) || (Culture != null && other.Culture != null && Culture.TwoLetterISOLanguageName == other.Culture.TwoLetterISOLanguageName)) ? true : false;
			// Nullable fields compare with lifted ==, where two nulls are equal and null differs
			// from any value. MaxDownloadSize uses double.Equals, which treats two NaN values as
			// equal, unlike ==.
			return Equals(Title, other.Title)
				&& Equals(Description, other.Description)
				&& EulaAccepted == other.EulaAccepted && Equals(Eula, other.Eula)
				&& Identifier.Equals(other.Identifier) && LastDeploymentChangeTime.Equals(other.LastDeploymentChangeTime)
				&& AutoSelectOnWebSites == other.AutoSelectOnWebSites
				&& categories
				&& DeploymentAction == other.DeploymentAction && IsDownloaded == other.IsDownloaded && IsInstalled == other.IsInstalled && IsMandatory == other.IsMandatory && IsUninstallable == other.IsUninstallable && MaxDownloadSize.Equals(other.MaxDownloadSize) && RebootRequired == other.RebootRequired
				&& IsPresent == other.IsPresent
				&& AutoDownload == other.AutoDownload
				&& AutoSelection == other.AutoSelection
				&& InstallationCanRequestUserInput == other.InstallationCanRequestUserInput
				&& InstallationImpact == other.InstallationImpact
				&& InstallationRebootBehavior == other.InstallationRebootBehavior
				&& Type == other.Type
				&& Severity == other.Severity
				&& supersededUpdates
				&& commonVulnerabilitiesAndExposures
				&& UninstallationCanRequestUserInput == other.UninstallationCanRequestUserInput
				&& UninstallationImpact == other.UninstallationImpact
				&& UninstallationRebootBehavior == other.UninstallationRebootBehavior
				&& kBArticles
				&& moreInfoUrls
				&& culture;
		}

		public override bool Equals(object obj)
		{
			if(obj == null)
			{
				return false;
			}
			// A reference match returns at once, skipping the type check and the property
			// comparison.
			if(ReferenceEquals(this, obj))
			{
				return true;
			}

			// Exact type comparison means a subclass instance never equals a plain Update, even
			// with matching properties.
			return obj.GetType() == GetType()
				&& Equals((Update)obj);
		}

		public override int GetHashCode()
		{
			// Starts from Title's hash times 397, then for each field XORs in its hash and
			// multiplies by 397. Products may overflow and wrap in C#'s default unchecked context.
			// Null strings and Culture add 0, enums add their int value, and arrays go through
			// ArrayUtils.ArrayHashCode. Culture adds only its language name, as in Equals.
			// EulaAccepted is left out, which still keeps equal objects hashing alike.
			return (((((((((((((((((((((((((((((((((((((((((((((((((((((((((
				(Title != null ? Title.GetHashCode() : 0) * 397)
				^ (Description != null ? Description.GetHashCode() : 0)) * 397)
				^ (Eula != null ? Eula.GetHashCode() : 0)) * 397)
				^ (Culture != null ? Culture.TwoLetterISOLanguageName.GetHashCode() : 0)) * 397)
				^ Identifier.GetHashCode()) * 397)
				^ LastDeploymentChangeTime.GetHashCode()) * 397)
				^ AutoSelectOnWebSites.GetHashCode()) * 397)
				^ ArrayUtils.ArrayHashCode(Categories)) * 397)
				^ (int)DeploymentAction) * 397)
				^ IsDownloaded.GetHashCode()) * 397)
				^ IsInstalled.GetHashCode()) * 397)
				^ IsMandatory.GetHashCode()) * 397)
				^ IsUninstallable.GetHashCode()) * 397)
				^ MaxDownloadSize.GetHashCode()) * 397)
				^ RebootRequired.GetHashCode()) * 397)
				^ IsPresent.GetHashCode()) * 397)
				^ (int)AutoDownload) * 397)
				^ (int)AutoSelection) * 397)
				^ InstallationCanRequestUserInput.GetHashCode()) * 397)
				^ (int)InstallationImpact) * 397)
				^ (int)InstallationRebootBehavior) * 397)
				^ (int)Type) * 397)
				^ (int)Severity) * 397)
				^ ArrayUtils.ArrayHashCode(SupersededUpdates)) * 397)
				^ ArrayUtils.ArrayHashCode(CommonVulnerabilitiesAndExposures)) * 397)
				^ UninstallationCanRequestUserInput.GetHashCode()) * 397)
				^ UninstallationImpact.GetHashCode()) * 397)
				^ UninstallationRebootBehavior.GetHashCode()) * 397)
				^ ArrayUtils.ArrayHashCode(KBArticles)) * 397)
				^ ArrayUtils.ArrayHashCode(MoreInfoUrls);
		}
	}
}
