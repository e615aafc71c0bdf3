using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Web;
using Miletia.AndroidDevicesManagement;
using Miletia.Async;
using Miletia.Common.Web;
using Miletia.Dao;
using Miletia.Dao.Exceptions;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Web.Api.Miscellaneous;

namespace Miletia.Web.Api.Interfaces
{
	/// <summary>
	/// Base of the API controllers. The handler opens the DAO context and authenticates the
	/// caller (a user or a device) before it builds the controller from the HttpContext; the
	/// controller takes both from the request items.
	/// </summary>
	public abstract class WebApiController
	{
		internal const string DaoContextKey = "WebApi.DaoContext";
		internal const string UserKey = "WebApi.User";
		internal const string AgentKey = "WebApi.Agent";

		/// <summary>
		/// Times of the accepted requests, per caller and route, for the rate limit.
		/// </summary>
		private static readonly Dictionary<string, Queue<DateTime>> RateLimitRequests = new Dictionary<string, Queue<DateTime>>();

		protected readonly HttpContext _httpContext;
		protected readonly DaoContext _daoContext;
		protected readonly DaoAgent _daoAgent;
		protected readonly DaoGroupManual _daoGroupManual;
		protected readonly UserPoco _user;
		protected readonly AgentPoco _agent;

		protected WebApiController(HttpContext context)
		{
			_httpContext = context;
			_daoContext = (DaoContext)context.Items[DaoContextKey];
			_user = context.Items[UserKey] as UserPoco;
			_agent = context.Items[AgentKey] as AgentPoco;
			_daoAgent = _daoContext.Create<DaoAgent>();
			_daoGroupManual = _daoContext.Create<DaoGroupManual>();
		}

		/// <summary>
		/// The route the handler dispatched this request to.
		/// </summary>
		internal WebApiRouteAttribute Route { get; set; }

		protected AsyncRequestEngine _asyncEngine => AsyncRequestEngine.Instance;

		/// <summary>
		/// Android devices are hidden unless the engine is running and the user holds
		/// android_manage.
		/// </summary>
		protected bool ExcludeAndroidAgents => GlobalCommon.Instance?.GetEngine<AndroidEngine>()?.IsRunning != true || !LoggedUserIsInRole("android_manage");

		/// <summary>
		/// The first language the caller accepts, else the invariant culture.
		/// </summary>
		protected CultureInfo CurrentCulture
		{
			get
			{
				try
				{
					return CultureInfo.CreateSpecificCulture(_httpContext.Request.UserLanguages?.FirstOrDefault()?.Split(';')[0].Trim() ?? "");
				}
				catch (ArgumentException)
				{
					return CultureInfo.InvariantCulture;
				}
			}
		}

		protected bool LoggedUserIsInRole(string roles)
		{
			return IsInRole(_user, roles);
		}

		/// <summary>
		/// True when the user holds any of the comma-separated roles (a stored role name may
		/// itself list several).
		/// </summary>
		internal static bool IsInRole(UserPoco user, string roles)
		{
			return user != null && user.Roles.SelectMany(x => x.Name.Split(',')).Intersect(roles.Split(',')).Any();
		}

		/// <summary>
		/// Returns null on success with the callback result set; a missing user gives 400, an
		/// unknown group 404 and a group outside the user's scope 401.
		/// </summary>
		protected IApiResult ProcessWithGroup<T>(int groupId, GroupActionHandler<T> callback, out T callbackResult)
		{
			callbackResult = default(T);
			if (_user == null)
			{
				return ApiResult.BadRequest;
			}

			try
			{
				callbackResult = _daoGroupManual.Do(_user, groupId, callback);
			}
			catch (GroupNotFoundException)
			{
				return ApiResult.NotFound;
			}
			catch (UnauthorizedGroupException)
			{
				return ApiResult.Unauthorized;
			}
			return null;
		}

		/// <summary>
		/// Page starts at 1 and the page size is kept between 1 and <paramref name="maxPageSize"/>.
		/// </summary>
		protected static void NormalizePagination(ref int page, ref int pageSize, int maxPageSize = 50)
		{
			page = Math.Max(page, 1);
			pageSize = Math.Min(Math.Max(pageSize, 1), maxPageSize);
		}

		/// <summary>
		/// At most <paramref name="maxRequests"/> requests of one caller on this route within
		/// <paramref name="seconds"/> seconds, counted per resource path when
		/// <paramref name="perResource"/> is set; past that the result is a 429 with Retry-After.
		/// </summary>
		protected bool TryCheckRateLimit(out IApiResult result, int maxRequests = 10, int seconds = 60, bool perResource = false)
		{
			var key = $"{_user?.Login ?? _agent?.AgentIdentifier.ToString()} {Route?.RouteUrl} {(perResource ? _httpContext.Request.Path.ToLowerInvariant() : null)}";
			var now = DateTime.UtcNow;
			lock (RateLimitRequests)
			{
				if (!RateLimitRequests.TryGetValue(key, out var times))
				{
					RateLimitRequests[key] = times = new Queue<DateTime>();
				}

				while (times.Count > 0 && times.Peek() <= now.AddSeconds(-seconds))
				{
					times.Dequeue();
				}

				result = null;
				if (times.Count < maxRequests)
				{
					times.Enqueue(now);
					return true;
				}
			}

			var limited = ApiResult.Use("Too many requests", (HttpStatusCode)429);
			limited.Headers["Retry-After"] = seconds.ToString(CultureInfo.InvariantCulture);
			result = limited;
			return false;
		}
	}
}
