using System;
using Miletia.Dao.Exceptions;
using Miletia.Dao.Repository.Groups;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using Miletia.Common.Logging;

namespace Miletia.Dao.Utils
{
    /// <summary>
    /// Defines a class to populate output based on group related inputs
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class GroupDispatcher<T> : IGroupDispatcher<T>
    {
        private readonly DaoGroupManual _daoGroupManual;
        private readonly UserPoco _user;
        private readonly ILogger _logger;

        /// <summary>
        /// Gets or sets the handler to call when receiving an unassigned element.
        /// </summary>
        /// <value>
        /// The unassigned group handler.
        /// </value>
        public UnassignedGroupActionHandler<T> UnassignedGroupAction { get; set; }

        /// <summary>
        /// Gets or sets the handler to call when receiving the root element.
        /// </summary>
        /// <value>
        /// The root group handler.
        /// </value>
        public RootGroupActionHandler<T> RootGroupAction { get; set; }

        /// <summary>
        /// Gets or sets the handler to call when receiving a single element.
        /// </summary>
        /// <value>
        /// The single group handler.
        /// </value>
        public SingleGroupActionHandler<T> SingleGroupAction { get; set; }

        /// <summary>
        /// Gets the processing result.
        /// </summary>
        public T Result { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupDispatcher{T}"/> class.
        /// </summary>
        /// <param name="daoGroupManual">The dao group manual.</param>
        /// <param name="user">The user.</param>
        /// <exception cref="System.ArgumentNullException">
        /// daoGroupManual
        /// or
        /// user
        /// </exception>
        public GroupDispatcher(DaoGroupManual daoGroupManual, UserPoco user)
        {
            _daoGroupManual = daoGroupManual ?? throw new ArgumentNullException("daoGroupManual");
            _user = user ?? throw new ArgumentNullException("user");
            _logger = Logger.GetLogger(this);
        }

        /// <summary>
        /// Tries to dispatch the group action.
        /// </summary>
        /// <param name="groupId">The group id.</param>
        public virtual bool TryDispatch(int groupId)
        {
            try
            {
                Dispatch(groupId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred while dispatching the group action.", ex);
                return false;
            }
        }

        /// <summary>
        /// Dispatches the group action.
        /// </summary>
        /// <param name="groupId">The group id.</param>
        /// <exception cref="ArgumentOutOfRangeException">groupId</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">groupId</exception>
        /// <exception cref="GroupNotFoundException"></exception>
        /// <exception cref="UnauthorizedGroupException"></exception>
        protected void Dispatch(int groupId)
        {
            //Invalid values
            if (groupId < 0)
            {
                throw new ArgumentOutOfRangeException("groupId", "The group id to process must be greater or equal to 0");
            }

            //Retrieve group
            GroupManual group = null;
            // Group id 0 means the "unassigned" pseudo-group and never touches the database.
            if (groupId != 0)
            {
                group = _daoGroupManual.Get(groupId);
                if (group == null)
                {
                    throw new GroupNotFoundException();
                }
            }

            //Is a valid group for the current user?
            if (group == null && ((!_user.HasUnassigned) && !ManagerCommon.IsSuperAdmin(_user)) ||
                (group != null && group.Id != 1 && (!ManagerCommon.CanAccessToGroup(_user, group))))
            {
                throw new UnauthorizedGroupException();
            }

            //Dispatch
            if (group == null)
            {
                Result = UnassignedGroupAction();
            }
            else if (group.IsRootGroup)
            {
                Result = RootGroupAction();
            }
            else
            {
                Result = SingleGroupAction(group);
            }
        }
    }
}
