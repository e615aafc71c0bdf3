/*
 * Records which Windows updates were added, updated or deleted, with deleted ones given by
 * identifier only. Json.NET reads and writes the private lists directly, and the public arrays are
 * copies. Empty is true only when all three lists are empty. Each Insert method ignores an item
 * whose identifier is already in that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Miletia.Common.Api;

namespace Miletia.Web.Api.Models.PatchManagement.WindowsUpdate
{
	[Serializable]
	public class WindowsUpdatesDelta : IApiModel
	{
		// Constructors

		public WindowsUpdatesDelta()
		{
			_added = new List<Update>();
			_updated = new List<Update>();
			_deleted = new List<Guid>();
		}

		// Private fields

		[JsonProperty]
		private readonly IList<Update> _added;
		[JsonProperty]
		private readonly IList<Update> _updated;
		[JsonProperty]
		private readonly IList<Guid> _deleted;

		// Public properties

		[JsonIgnore]
		public Update[] Added { get { return _added.ToArray(); } }
		[JsonIgnore]
		public Update[] Updated { get { return _updated.ToArray(); } }
		[JsonIgnore]
		public Guid[] Deleted { get { return _deleted.ToArray(); } }

		[JsonIgnore]
		public bool Empty { get { return _added.Count == 0 && _updated.Count == 0 && _deleted.Count == 0; } }

		// Public methods

		public void InsertAdded(Update update)
		{
			// Duplicates are found by Identifier only, not by Update equality, so a later Update
			// with the same id but other fields is dropped and the first is kept.
			if(_added.All(x => x.Identifier != update.Identifier))
			{
				_added.Add(update);
			}
		}

		public void InsertUpdated(Update update)
		{
			if(_updated.All(x => x.Identifier != update.Identifier))
			{
				_updated.Add(update);
			}
		}

		public void InsertDeleted(Guid identifier)
		{
			if(!_deleted.Contains(identifier))
			{
				_deleted.Add(identifier);
			}
		}
	}
}
