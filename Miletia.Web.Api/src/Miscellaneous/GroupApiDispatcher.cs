using System;
using Miletia.Common.Logging;
using Miletia.Dao.Exceptions;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Web.Api.Miscellaneous
{
	/// <summary>
	/// A group dispatcher that turns the group errors into the API result to send: 404 for an
	/// unknown group, 401 for a group out of the user's scope, 400 for a negative id. Other errors
	/// leave ApiResult null.
	/// </summary>
	public class GroupApiDispatcher<T> : GroupDispatcher<T>
	{
		public GroupApiDispatcher(DaoGroupManual daoGroupManual, UserPoco user) : base(daoGroupManual, user)
		{
		}

		public IApiResult ApiResult { get; private set; }

		public override bool TryDispatch(int groupId)
		{
			try
			{
				Dispatch(groupId);
				return true;
			}
			catch (GroupNotFoundException)
			{
				ApiResult = Miscellaneous.ApiResult.NotFound;
			}
			catch (UnauthorizedGroupException)
			{
				ApiResult = Miscellaneous.ApiResult.Unauthorized;
			}
			catch (ArgumentOutOfRangeException)
			{
				ApiResult = Miscellaneous.ApiResult.BadRequest;
			}
			catch (Exception ex)
			{
				Logger.GetLogger(this).Error("An error occurred while dispatching the group action.", ex);
			}
			return false;
		}
	}
}
