/*
 * Grid payload shapes for JSON. JsonGridWithUserData adds patch and userdata on top of the four
 * fields it shares with JsonGrid.
 */
using System.Collections;
using System.Collections.Generic;

namespace Miletia.Manager.Common
{
	public class JsonGrid
	{
		public string page;
		public int total;
		public string records;
		public IEnumerable rows;
	}

	public class JsonGridWithUserData
	{
		public string page;
		public int total;
		public string records;
		public IEnumerable rows;
		public IList<KeyValuePair<int, object>> patch { get; set; }
		public object userdata;

		/// <summary>
		/// Drops patch and userdata; rows is passed on as the same reference.
		/// </summary>
		public JsonGrid GetSimpleGrid()
		{
			return new JsonGrid { page = page, total = total, records = records, rows = rows };
		}
	}
}
