using System;

namespace Miletia.Web.Api.Miscellaneous
{
	/// <summary>
	/// Publishes a controller method at a route template such as api/groups/{groupId}; each
	/// {name} segment is bound to the parameter of that name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class WebApiRouteAttribute : Attribute
	{
		public string RouteUrl { get; set; }

		public Http Verbs { get; set; }

		public ApiUserType AllowedUserTypes { get; set; } = ApiUserType.AllAuthenticated;
	}
}
