/*
 * Describes an API result by its HTTP status, status text and headers.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Miletia.Web.Api.Miscellaneous
{
	public interface IApiResult
	{
		HttpStatusCode StatusCode { get; }
		String StatusDescription { get; }
		Dictionary<String, String> Headers { get; }
	}
}
