using System;
using System.Collections.Generic;
using System.Net;
using Miletia.Dao.Grids;

namespace Miletia.Web.Api.Miscellaneous
{
	/// <summary>
	/// A status code and an optional model, which the handler writes as JSON.
	/// </summary>
	public class ApiResult : IApiResult
	{
		public ApiResult(HttpStatusCode statusCode, object model = null)
		{
			StatusCode = statusCode;
			Model = model;
		}

		public HttpStatusCode StatusCode { get; }

		public String StatusDescription { get; protected set; }

		public Dictionary<String, String> Headers { get; } = new Dictionary<String, String>();

		public object Model { get; }

		public static ApiResult Ok => new ApiResult(HttpStatusCode.OK);

		public static ApiResult NoContent => new ApiResult(HttpStatusCode.NoContent);

		public static ApiResult BadRequest => new ApiResult(HttpStatusCode.BadRequest);

		public static ApiResult Unauthorized => new ApiResult(HttpStatusCode.Unauthorized);

		public static ApiResult Forbidden => new ApiResult(HttpStatusCode.Forbidden);

		public static ApiResult NotFound => new ApiResult(HttpStatusCode.NotFound);

		public static ApiResult Use(object model, HttpStatusCode statusCode = HttpStatusCode.OK) => new ApiResult(statusCode, model);

		public static ApiResult UseModel(object model, HttpStatusCode statusCode = HttpStatusCode.OK) => Use(model, statusCode);

		/// <summary>
		/// One grid page: total is the page count for <paramref name="rows"/> rows a page.
		/// </summary>
		public static ApiResult UseGridModel(int rows, int page, long records, IEnumerable<IGridModel> list, HttpStatusCode statusCode)
		{
			var total = rows > 0 ? (int)Math.Ceiling(records / (double)rows) : 0;
			return Use(new ApiGridModel { Page = page, Total = total, Records = records, Rows = list }, statusCode);
		}
	}

	/// <summary>
	/// A status code with its description and no model.
	/// </summary>
	public class ApiResultCode : ApiResult
	{
		public ApiResultCode(HttpStatusCode statusCode, String statusDescription) : base(statusCode)
		{
			StatusDescription = statusDescription;
		}
	}
}
