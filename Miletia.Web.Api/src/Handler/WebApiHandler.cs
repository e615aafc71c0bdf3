using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Miletia.Common.Manager.Authentication;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.WebApi;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Web.Api.Interfaces;
using Miletia.Web.Api.Miscellaneous;
using Miletia.Web.Api.Models.Exceptions;

namespace Miletia.Web.Api.Handler
{
	/// <summary>
	/// Serves /api: finds the controller method whose [WebApiRoute] matches the path, the verb and
	/// the caller, authenticated by Basic auth (agent identifier and API key, or user and
	/// password), by the signed-in session, or on public routes by a user API key in ?key=. The
	/// method's result is written as JSON.
	/// </summary>
	public class WebApiHandler : IHttpHandler
	{
		private class Route
		{
			public WebApiRouteAttribute Attribute;
			public MethodInfo Method;
			public IDictionary<string, string> Values;
		}

		private static readonly Lazy<Route[]> Routes = new Lazy<Route[]>(() => typeof(WebApiController).Assembly.GetTypes()
			.Where(x => x.IsSubclassOf(typeof(WebApiController)) && !x.IsAbstract)
			.SelectMany(x => x.GetMethods())
			.SelectMany(x => x.GetCustomAttributes<WebApiRouteAttribute>().Select(a => new Route { Attribute = a, Method = x }))
			.ToArray());

		public bool IsReusable => true;

		public void ProcessRequest(HttpContext context)
		{
			var segments = context.Request.Path.Substring(context.Request.ApplicationPath.TrimEnd('/').Length).Trim('/').Split('/');
			// Agents probe the API root with HEAD before their calls and take only a 204 as available.
			if (segments.Length == 1 && context.Request.HttpMethod == "HEAD")
			{
				Write(context, ApiResult.NoContent);
				return;
			}

			var routes = Routes.Value.Select(x => new Route { Attribute = x.Attribute, Method = x.Method, Values = Match(x, segments) })
				.Where(x => x.Values != null).ToList();
			if (routes.Count == 0)
			{
				Write(context, ApiResult.NotFound);
				return;
			}

			routes = routes.Where(x => Enum.TryParse(context.Request.HttpMethod, true, out Http verb) && x.Attribute.Verbs.HasFlag(verb)).ToList();
			if (routes.Count == 0)
			{
				Write(context, new ApiResult(HttpStatusCode.MethodNotAllowed));
				return;
			}

			using (var daoContext = DaoContext.Create(true))
			{
				context.Items[WebApiController.DaoContextKey] = daoContext;
				var publicRoute = routes.Any(x => PublicApiRoutes.Contains(x.Attribute.RouteUrl.TrimEnd('/')));
				if (!Authenticate(context, daoContext, publicRoute, out var user, out var agent))
				{
					var unauthorized = ApiResult.Unauthorized;
					unauthorized.Headers["WWW-Authenticate"] = "Basic realm=\"api\"";
					Write(context, unauthorized);
					return;
				}

				var userType = user != null ? ApiUserType.User : agent != null ? ApiUserType.Device : ApiUserType.Anonymous;
				var route = routes.FirstOrDefault(x => x.Attribute.AllowedUserTypes.HasFlag(userType));
				var authorize = route?.Method.GetCustomAttribute<AuthorizeAttribute>();
				if (route == null || (authorize != null && !WebApiController.IsInRole(user, authorize.Roles)))
				{
					Write(context, userType == ApiUserType.Anonymous ? ApiResult.Unauthorized : ApiResult.Forbidden);
					return;
				}

				context.Items[WebApiController.UserKey] = user;
				context.Items[WebApiController.AgentKey] = agent;
				object[] arguments;
				try
				{
					arguments = Bind(context, route);
				}
				catch (Exception)
				{
					Write(context, ApiResult.BadRequest);
					return;
				}

				try
				{
					var controller = (WebApiController)Activator.CreateInstance(route.Method.DeclaringType, context);
					controller.Route = route.Attribute;
					Write(context, (IApiResult)route.Method.Invoke(controller, arguments) ?? ApiResult.Ok);
				}
				catch (Exception ex)
				{
					var error = ex is TargetInvocationException ? ex.InnerException : ex;
					daoContext.AllowRethrow = false;
					daoContext.ExceptionHandled(error, "API request " + context.Request.Path + " failed");
					Write(context, ApiResult.Use(new ExceptionModel(error), HttpStatusCode.InternalServerError));
				}
			}
		}

		/// <summary>
		/// The route values of the path when it matches the template and the constraints, else null.
		/// </summary>
		private static IDictionary<string, string> Match(Route route, string[] segments)
		{
			var parts = route.Attribute.RouteUrl.Trim('/').Split('/');
			if (parts.Length != segments.Length)
			{
				return null;
			}

			var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (var i = 0; i < parts.Length; i++)
			{
				if (parts[i].StartsWith("{"))
				{
					values[parts[i].Trim('{', '}')] = segments[i];
				}
				else if (!string.Equals(parts[i], segments[i], StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}
			}

			return route.Method.GetCustomAttributes<ConstraintAttribute>().All(x => Regex.IsMatch(values[x.Name], x.Pattern)) ? values : null;
		}

		/// <summary>
		/// False for credentials that are sent but wrong. Without an Authorization header the
		/// caller is the signed-in user, the owner of a user API key on public routes, or nobody.
		/// </summary>
		private static bool Authenticate(HttpContext context, DaoContext daoContext, bool publicRoute, out UserPoco user, out AgentPoco agent)
		{
			user = null;
			agent = null;
			var daoUser = daoContext.Create<DaoUser>();
			var header = context.Request.Headers["Authorization"];
			if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
			{
				var key = publicRoute ? context.Request.QueryString["key"] : null;
				var login = key != null ? (daoContext.Create<DaoApiKey>().Get(key) as UserApiKeyPoco)?.Login
					: context.User?.Identity?.IsAuthenticated == true ? context.User.Identity.Name : null;
				user = login != null ? daoUser.GetByName(login) : null;
				return key == null || user != null;
			}

			string[] credentials;
			try
			{
				credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
			}
			catch (FormatException)
			{
				return false;
			}

			if (credentials.Length != 2)
			{
				return false;
			}

			if (Guid.TryParse(credentials[0], out var agentIdentifier))
			{
				agent = daoContext.Create<DaoAgent>().Get(agentIdentifier);
				agent = agent?.ApiKey?.HashKey == credentials[1] ? agent : null;
				return agent != null;
			}

			var authenticated = Authenticator.Authenticate(new AuthenticationUser { Username = credentials[0], Password = credentials[1] }).IsAuthenticated;
			user = authenticated ? daoUser.GetByName(credentials[0]) : null;
			return user != null;
		}

		/// <summary>
		/// Each parameter comes from the route values, else the query string, else (for strings
		/// and models) the request body; models and filters are read as JSON.
		/// </summary>
		private static object[] Bind(HttpContext context, Route route)
		{
			string body = null;
			return route.Method.GetParameters().Select(parameter =>
			{
				var type = parameter.ParameterType;
				if (!route.Values.TryGetValue(parameter.Name, out var value))
				{
					value = context.Request.QueryString[parameter.Name];
				}

				if (value == null && !type.IsValueType)
				{
					if (body == null)
					{
						using (var reader = new StreamReader(context.Request.InputStream))
						{
							body = reader.ReadToEnd();
						}
					}
					value = body.Length == 0 ? null : body;
				}

				if (value == null)
				{
					return parameter.HasDefaultValue ? parameter.DefaultValue : null;
				}

				var converter = TypeDescriptor.GetConverter(type);
				return type == typeof(string) ? value
					: converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromInvariantString(value) : JsonConvert.DeserializeObject(value, type);
			}).ToArray();
		}

		private static void Write(HttpContext context, IApiResult result)
		{
			context.Response.StatusCode = (int)result.StatusCode;
			// An API caller gets its 401, not the forms sign-in page.
			context.Response.SuppressFormsAuthenticationRedirect = true;
			if (result.StatusDescription != null)
			{
				context.Response.StatusDescription = result.StatusDescription;
			}

			foreach (var header in result.Headers)
			{
				context.Response.AppendHeader(header.Key, header.Value);
			}

			var model = (result as ApiResult)?.Model;
			if (model != null)
			{
				context.Response.ContentType = "application/json";
				context.Response.Write(JsonConvert.SerializeObject(model));
			}
		}
	}
}
