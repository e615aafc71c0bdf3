/*
 * Holds update history changes, as added and updated history entries plus deleted keys of type T,
 * tagged with an optional update id. The private lists carry JsonProperty, so Json.NET reads and
 * writes them directly. The public arrays are ignored copies, so callers cannot change the lists
 * through them. Subclasses choose T and supply CreatePart(entries, updateId), which
 * CreatePart(int) uses to split a large delta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Miletia.Common.Api;

namespace Miletia.Web.Api.Models.PatchManagement.WindowsUpdate
{
	/// <summary>
	/// U is the concrete subclass itself, so CreatePart(int) can return this cast to U and the
	/// factory returns that same type.
	/// </summary>
	public abstract class CommonHistoryDelta<T, U> : IApiModel
		where U : CommonHistoryDelta<T, U>
	{
		// Constructors

		protected CommonHistoryDelta(Guid? updateId)
			: this()
		{
			_updateId = updateId;
		}

		protected CommonHistoryDelta()
		{
			_added = new List<UpdateHistoryEntry>();
			_updated = new List<UpdateHistoryEntry>();
			_deleted = new List<T>();
		}

		protected CommonHistoryDelta(UpdateHistoryEntry[] entries, Guid? updateId)
			: this(updateId)
		{
			foreach(var entry in entries)
			{
				InsertAdded(entry);
			}
		}

		// Private fields

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		private readonly Guid? _updateId;

		[JsonProperty]
		private readonly IList<UpdateHistoryEntry> _added;
		[JsonProperty]
		private readonly IList<UpdateHistoryEntry> _updated;
		[JsonProperty]
		private readonly IList<T> _deleted;

		// Protected methods

		protected abstract U CreatePart(UpdateHistoryEntry[] entries, Guid? updateId);

		// Public properties

		[JsonIgnore]
		public Guid? UpdateId { get { return _updateId; } }

		[JsonIgnore]
		public UpdateHistoryEntry[] Added { get { return _added.ToArray(); } }
		[JsonIgnore]
		public UpdateHistoryEntry[] Updated { get { return _updated.ToArray(); } }
		[JsonIgnore]
		public T[] Deleted { get { return _deleted.ToArray(); } }

		[JsonIgnore]
		public bool Empty { get { return _added.Count == 0 && _updated.Count == 0 && _deleted.Count == 0; } }

		// Public methods

		// Add method
		public void InsertAdded(UpdateHistoryEntry entry)
		{
			// Duplicates are found by Thumbprint alone; entries whose Thumbprint reads null,
			// including those holding a Guid fingerprint, all count as one.
			if(_added.All(x => x.Thumbprint != entry.Thumbprint))
			{
				_added.Add(entry);
			}
		}

		// Update method
		public void InsertUpdated(UpdateHistoryEntry entry)
		{
			if(_updated.All(x => x.Thumbprint != entry.Thumbprint))
			{
				_updated.Add(entry);
			}
		}

		// Remove method
		public void InsertDeleted(T deleted)
		{
			if(!_deleted.Contains(deleted))
			{
				_deleted.Add(deleted);
			}
		}

		// Part method, to split this instance if necessary because of its size
		public U CreatePart(int length)
		{
			if(length <= 0)
			{
				throw new ArgumentException("Part should have at least one element", "length");
			}
			// A length at or above the added count returns this same instance unchanged.
			// Otherwise, with 10 added and length 4, the returned part holds entries 0-3 under the
			// same update id. This instance keeps the other 6 plus all updated and deleted items.
			if(length >= _added.Count)
			{
				return (U)this;
			}

			var entries = new UpdateHistoryEntry[length];
			for(var i = 0; i < length; i++)
			{
				entries[i] = _added[0];
				_added.RemoveAt(0);
			}

			return CreatePart(entries, _updateId);
		}
	}
}
