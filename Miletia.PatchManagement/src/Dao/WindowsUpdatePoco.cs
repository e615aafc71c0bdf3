/*
 * Describes the stored form of one Windows Update and gives it value equality. Enum, nullable and
 * string-array properties hold the data that DaoWindowsUpdate.Load copies from the API model.
 * Equals compares every property, with arrays compared element by element, and GetHashCode folds
 * the same properties together, so two instances loaded from identical data are equal and hash
 * alike. ToString gives a short label of identifier and title.
 */
using System;
using System.Linq;
using LiteDB;
using Miletia.Common.Dao;
using Miletia.Common.PatchManagement.WindowsUpdate;

namespace Miletia.PatchManagement.Dao
{
    /// <summary>
    /// Marked as an Entity with a collection name. Because equality and hashing depend on mutable
    /// properties, an instance must not be changed while it sits in a hash-based set or dictionary.
    /// </summary>
    [Serializable]
    [EntityInfo(Name = "updates")]
    public class WindowsUpdatePoco : Entity, IEquatable<WindowsUpdatePoco>
    {
        /// <summary>
        /// Identifier is the document id; automatic id generation is turned off (BsonId(false)), so
        /// the Guid must be set before saving, as DaoWindowsUpdate.Load does.
        /// </summary>
        [BsonId(false)]
        public Guid Identifier { get; set; }

        public bool AutoSelect { get; set; }
        public string[] Categories { get; set; }
        public DeploymentAction DeploymentAction { get; set; }
        public string Description { get; set; }
        public bool InstallationCanRequestUserInput { get; set; }
        public InstallationImpact InstallationImpact { get; set; }
        public InstallationRebootBehavior InstallationRebootBehavior { get; set; }
        public bool IsDownloaded { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsMandatory { get; set; }
        public bool IsUninstallable { get; set; }
        public string[] KBArticles { get; set; }
        /// <summary>
        /// Held in UTC, because DaoWindowsUpdate.Load converts it with ToUniversalTime.
        /// </summary>
        public DateTime LastDeploymentChangeTime { get; set; }
        public long MaxDownloadSize { get; set; }
        public string[] MoreInfoUrls { get; set; }
        /// <summary>
        /// Nullable so that an unknown state stays distinct from false; in Equals, null matches
        /// only null.
        /// </summary>
        public bool? RebootRequired { get; set; }
        public MSRCSeverity Severity { get; set; }
        public string[] SupersededUpdates { get; set; }
        public string Title { get; set; }
        public UpdateType Type { get; set; }
        public bool? UninstallationCanRequestUserInput { get; set; }
        public InstallationImpact? UninstallationImpact { get; set; }
        public InstallationRebootBehavior? UninstallationRebootBehavior { get; set; }

        public string[] Cves { get; set; }
        public bool? IsPresent { get; set; }

        public AutoDownloadMode AutoDownload { get; set; }
        public AutoSelectionMode AutoSelection { get; set; }
        public UpdateCategory Category { get; set; }

        /// <summary>
        /// Produces text such as "[Update#&lt;guid&gt;: &lt;title&gt;]" for logging.
        /// </summary>
        public override string ToString()
        {
            return $"[Update#{Identifier}: {Title}]";
        }

        #region IEquatable members

        /// <summary>
        /// Two null arrays are equal, a null and a non-null array are not, and otherwise elements
        /// are compared in order with their default equality. An empty array therefore does not
        /// equal null, and ["a","b"] does not equal ["b","a"].
        /// </summary>
        private bool ArrayEquals<T>(T[] first, T[] second)
        {
            return (first == null && second == null) || (first != null && second != null && first.SequenceEqual(second));
        }

        /// <summary>
        /// Order-sensitive hash that agrees with ArrayEquals: a null array gives 0 and an empty
        /// array gives 17, so null and empty usually hash apart, just as they compare unequal.
        /// </summary>
        private int ArrayHashCode<T>(T[] array)
        {
            if (array == null)
            {
                return 0;
            }

            // unchecked lets the repeated multiply-and-add wrap around instead of throwing
            // OverflowException in a checked build.
            unchecked
            {
                var hashCode = 17;
                foreach (var item in array)
                {
                    // Null elements contribute 0. With a single element whose hash is 5, the
                    // result is 17 * 31 + 5 = 532.
                    hashCode = (hashCode * 31) + (item != null ? item.GetHashCode() : 0);
                }
                return hashCode;
            }
        }

        public bool Equals(WindowsUpdatePoco other)
        {
            // Casting to object makes this a plain reference test.
            if ((object)other == null)
            {
                return false;
            }

            if ((object)this == (object)other)
            {
                return true;
            }

            // Every property takes part. A property added to the class must be added both here and
            // in GetHashCode, or equal objects could end up with different hash codes.
            if (Identifier == other.Identifier &&
                AutoSelect == other.AutoSelect &&
                ArrayEquals(Categories, other.Categories) &&
                DeploymentAction == other.DeploymentAction &&
                Description == other.Description &&
                InstallationCanRequestUserInput == other.InstallationCanRequestUserInput &&
                InstallationImpact == other.InstallationImpact &&
                InstallationRebootBehavior == other.InstallationRebootBehavior &&
                IsDownloaded == other.IsDownloaded &&
                IsInstalled == other.IsInstalled &&
                IsMandatory == other.IsMandatory &&
                IsUninstallable == other.IsUninstallable &&
                ArrayEquals(KBArticles, other.KBArticles) &&
                LastDeploymentChangeTime.Equals(other.LastDeploymentChangeTime) &&
                MaxDownloadSize == other.MaxDownloadSize &&
                ArrayEquals(MoreInfoUrls, other.MoreInfoUrls) &&
                RebootRequired == other.RebootRequired && 
                Severity == other.Severity &&
                ArrayEquals(SupersededUpdates, other.SupersededUpdates) &&
                Title == other.Title &&
                Type == other.Type &&
                UninstallationCanRequestUserInput == other.UninstallationCanRequestUserInput &&
                UninstallationImpact == other.UninstallationImpact &&
                UninstallationRebootBehavior == other.UninstallationRebootBehavior &&
                ArrayEquals(Cves, other.Cves) &&
                IsPresent == other.IsPresent &&
                AutoDownload == other.AutoDownload &&
                AutoSelection == other.AutoSelection &&
                Category == other.Category)
                return true;

            return false;
        }

        /// <summary>
        /// The exact-type check means an instance of a derived type never equals a base instance,
        /// which keeps Equals symmetric.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if ((object)this == obj)
            {
                return true;
            }

            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((WindowsUpdatePoco)obj);
        }

        /// <summary>
        /// Combines the same properties that Equals compares, folding each in by multiplying by 397
        /// and then XOR-ing. Enums contribute their integer value, strings contribute 0 when null,
        /// and nullable values contribute 0 when they have no value.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Identifier.GetHashCode();
                hashCode = (hashCode * 397) ^ AutoSelect.GetHashCode();
                hashCode = (hashCode * 397) ^ ArrayHashCode(Categories);
                hashCode = (hashCode * 397) ^ (int)DeploymentAction;
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ InstallationCanRequestUserInput.GetHashCode();
                hashCode = (hashCode * 397) ^ (int)InstallationImpact;
                hashCode = (hashCode * 397) ^ (int)InstallationRebootBehavior;
                hashCode = (hashCode * 397) ^ IsDownloaded.GetHashCode();
                hashCode = (hashCode * 397) ^ IsInstalled.GetHashCode();
                hashCode = (hashCode * 397) ^ IsMandatory.GetHashCode();
                hashCode = (hashCode * 397) ^ IsUninstallable.GetHashCode();
                hashCode = (hashCode * 397) ^ ArrayHashCode(KBArticles);
                hashCode = (hashCode * 397) ^ LastDeploymentChangeTime.GetHashCode();
                hashCode = (hashCode * 397) ^ MaxDownloadSize.GetHashCode();
                hashCode = (hashCode * 397) ^ ArrayHashCode(MoreInfoUrls);
                hashCode = (hashCode * 397) ^ RebootRequired.GetHashCode();
                hashCode = (hashCode * 397) ^ (int)Severity;
                hashCode = (hashCode * 397) ^ ArrayHashCode(SupersededUpdates);
                hashCode = (hashCode * 397) ^ (Title != null ? Title.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int)Type;
                hashCode = (hashCode * 397) ^ UninstallationCanRequestUserInput.GetHashCode();
                hashCode = (hashCode * 397) ^ UninstallationImpact.GetHashCode();
                hashCode = (hashCode * 397) ^ UninstallationRebootBehavior.GetHashCode();
                hashCode = (hashCode * 397) ^ ArrayHashCode(Cves);
                hashCode = (hashCode * 397) ^ IsPresent.GetHashCode();
                hashCode = (hashCode * 397) ^ (int)AutoDownload;
                hashCode = (hashCode * 397) ^ (int)AutoSelection;
                hashCode = (hashCode * 397) ^ (int)Category;
                return hashCode;
            }
        }

        #endregion
    }
}
