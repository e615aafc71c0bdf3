/*
 * Holds the conformity property types a filter uses, kept in a list that callers can replace.
 */
using System.Collections.Generic;
using Miletia.Common.Conformity;

namespace Miletia.Manager.Conformity
{

	public class ConformityEngineFilter
	{

		/// <summary>Property Category Types.</summary>
		public virtual List<ConformityPropertyType> PropertyTypes { get; set; }

		/// <summary>Constructor.</summary>
		public ConformityEngineFilter()
		{
			// Starts empty, so a new filter selects no property types.
			PropertyTypes = new List<ConformityPropertyType>();
		}

	}

}
