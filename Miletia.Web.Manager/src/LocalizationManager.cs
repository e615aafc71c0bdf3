/*
 * Supplies localized strings to the shared Localization instance, and Start registers this
 * singleton as an extension. Once registered, GetLocalizations loads every key/value pair stored
 * for a culture through its own short transaction. The two tag methods resolve the ten fixed tag
 * keys, using a stored or localized value when it exists and another key's text otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Web.Manager
{
	public class LocalizationManager : IDaoExtension, ILocalizationExtension
	{
		private static LocalizationManager _instance;
		private readonly Localization _localization;
		private readonly DaoFactory _daoFactory;
		private readonly string[] _tagsKeys = { "Tag1", "Tag2", "Tag3", "Tag4", "Tag5", "TagAuto1", "TagAuto2", "TagAuto3", "TagAuto4", "TagAuto5" };

		private LocalizationManager()
		{
			_daoFactory = new DaoFactory();
			_localization = Localization.Instance;
		}

		/// <summary>
		/// On a concurrent first access the factory may run more than once, but every caller
		/// receives the single stored instance.
		/// </summary>
		public static LocalizationManager Instance => LazyInitializer.EnsureInitialized(ref _instance, () => new LocalizationManager());

		public string this[string key] => _localization[key];

		/// <summary>
		/// For example, "Tag1" with a non-blank localization returns that text, while "Tag1" with a
		/// blank one, or "Foo", returns this["DynamicGroups_Tag1_Label"] or
		/// this["DynamicGroups_Foo_Label"].
		/// </summary>
		public string GetGroupAutoLocalization(string key)
		{
			string result;
			return _tagsKeys.Contains(key) &&
			       !string.IsNullOrWhiteSpace(result = _localization[key])
				       ? result
				       : this["DynamicGroups_" + key + "_Label"];
		}

		IDictionary<string, string> ILocalizationExtension.GetLocalizations(string culture)
		{
			// A blank culture falls back to "en".
			if (string.IsNullOrWhiteSpace(culture)) culture = "en";
			IDictionary<string, string> localizations = new Dictionary<string, string>();
			var transaction = _daoFactory.CreateDaoTransaction();
			transaction.Begin(false);
			var daoLocalization = _daoFactory.CreateDaoLocalization(transaction);
			foreach (var localization in daoLocalization.GetByCulture(culture))
			{
				// Dictionary.Add throws if the query returns the same ItemKey twice.
				localizations.Add(localization.ItemKey, localization.ItemValue);
			}
			transaction.CloseSession();
			return localizations;
		}

		public void Start()
		{
			Localization.Instance.RegisterExtension(this);
		}

		public string Name => "LocalizationManager";
		bool IDaoExtension.RunSynchronously => false;

		public IDictionary<string, string> GetTagsLocalizations(DaoTransaction daoTransaction, CultureInfo cultureInfo)
		{
			if (daoTransaction == null) { throw new ArgumentNullException(nameof(daoTransaction)); }

			var result = new Dictionary<string, string>();

			// A null culture falls back to "en"; only the two-letter language is used in the
			// lookup.
			var language               = cultureInfo?.TwoLetterISOLanguageName ?? "en";
			var daoLocalization = _daoFactory.CreateDaoLocalization(daoTransaction);

			foreach (var tagKey in _tagsKeys)
			{
				var storedLocalization = daoLocalization.GetByKey(tagKey, language);
				// A stored row is used only when it exists and has a non-blank key; otherwise the
				// tag falls back to the indexer's text.
				if (storedLocalization != null && !string.IsNullOrWhiteSpace(storedLocalization.ItemKey))
				{
					result.Add(tagKey, storedLocalization.ItemValue);
				}
				else
				{
					result.Add(tagKey, this[tagKey]);
				}
			}

			// One extra entry outside the tag keys reuses the architecture label under a different
			// key.
			result.Add("Inventory.Processors.UniqArchitecture", this["Inventory.Processors.Architecture"]);

			return result;
		}
	}
}
