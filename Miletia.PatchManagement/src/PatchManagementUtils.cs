using System;
using System.Text.RegularExpressions;
using WUApiLib;
using Miletia.Common;
using Miletia.Common.PatchManagement;

namespace Miletia.PatchManagement
{
	/// <summary>Вспомогательный класс для операций, связанных с управлением обновлениями.</summary>
	public static class PatchManagementUtils
	{
		/// <summary>Get the identifier of the update.</summary>
		/// <param name="update">An update whose identifier needs to be determined. Cannot be equal to <see langword="null" />.</param>
		/// <returns>Update identifier.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="update" /> равен <see langword="null" />.</exception>
		/// <exception cref="PatchManagementException">
		/// The update identifier was not previously assigned correctly.
		/// </exception>
		public static Guid GetIdentifier(this IUpdate update)
		{
			// Extension method, so a null receiver is possible and checked explicitly.
			if (update == null)
				throw new ArgumentNullException(nameof(update));

			if (!TryGetUpdateIdentifier(update.Identity, out var updateId))
				throw new PatchManagementException(50331685u);

			// TryGetUpdateIdentifier returned true, so the value is set and Guid.Empty is never
			// actually returned.
			return updateId ?? Guid.Empty;
		}

		/// <summary>Get the identifier of the update, to which the specified history entry belongs.</summary>
		/// <param name="entry">
		/// The history entry whose update identifier needs to be determined.
		/// Cannot be equal to <see langword="null" />.
		/// </param>
		/// <returns>
		/// The update identifier for the specified history entry. If the value has been successfully
		/// obtained, but the update is missing from the updates catalog, the return value is equal
		/// to <see langword="null" />.
		/// </returns>
		/// <exception cref="ArgumentNullException"><paramref name="entry" /> равен <see langword="null" />.</exception>
		/// <exception cref="PatchManagementException">
		/// This instance of the history entry no longer contains information about the update identifier.
		/// When using this method, it is necessary to keep in mind that the time to access the history entry
		/// object may be very short, so this should be taken into account in the business logic and it is
		/// necessary to get the update identifier as soon as the entry object is initialized.
		/// </exception>
		public static Guid? GetUpdateIdentifier(this IUpdateHistoryEntry entry)
		{
			if (entry == null)
				throw new ArgumentNullException(nameof(entry));

			// Unlike GetIdentifier, this passes the nullable value through as returned.
			if (!TryGetUpdateIdentifier(entry.UpdateIdentity, out var updateId))
				throw new PatchManagementException(50331685u);

			return updateId;
		}

		/// <summary>
		/// True only when UpdateID parses as a Guid; on failure the out value is null, never
		/// Guid.Empty.
		/// </summary>
		private static bool TryGetUpdateIdentifier(IUpdateIdentity identity, out Guid? updateIdentifier)
		{
			if (identity == null)
				throw new ArgumentNullException(nameof(identity));

			updateIdentifier = null;
			if (Guid.TryParse(identity.UpdateID, out var guid))
				updateIdentifier = guid;

			return updateIdentifier != null;
		}

		/// <summary>Search for KB article numbers in the specified string.</summary>
		/// <param name="input">Incoming data in which you want to search for the specified KB article numbers.</param>
		/// <param name="kbArticle">KB article number.</param>
		/// <returns>
		/// <see langword="true" /> in case of successful search, <see langword="false" /> otherwise.
		/// </returns>
		public static bool FindKbArticle(string input, out string kbArticle)
		{
			// Takes only the first match, and digits are required: "KB5005565 and KB123" gives
			// "KB5005565", and a bare "KB" gives false. A null input makes Regex.Match throw.
			var match = Regex.Match(input, "(?<KBArticle>KB[0-9]+)");
			kbArticle = match.Success ? kbArticle = match.Groups["KBArticle"].Value : null;
			return !string.IsNullOrWhiteSpace(kbArticle);
		}

		/// <summary>
		/// An entry counts as an app package when either its client application ID or its service
		/// ID equals the fixed value, so one matching field is enough.
		/// </summary>
		internal static bool IsAppxPackage(this IUpdateHistoryEntry entry)
		{
			if (entry == null)
				throw new ArgumentNullException(nameof(entry));

			return entry.ClientApplicationID == "Acquisition;DSIC"
				|| entry.ServiceID == "855e8a7c-ecb4-4ca3-b045-1dfa50104289";
		}
	}
}
