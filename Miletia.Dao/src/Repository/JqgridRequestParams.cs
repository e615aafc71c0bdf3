/*
 * Holds one grid request's filter, paging limit, sort field and direction, and a count, as
 * settable properties.
 */
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository
{
	public class JqgridRequestParams
	{
		public JsonFilter Filter
		{
			get;
			set;
		}

		public RequestLimit Limit
		{
			get;
			set;
		}

		public string Sidx
		{
			get;
			set;
		}

		public string Sord
		{
			get;
			set;
		}

		public int count
		{
			get;
			set;
		}
	}
}
