/*
 * Keeps one process-wide instance, created on first access, that exposes a single shared list of
 * assigned tasks.
 */
namespace Miletia.Web.Manager
{
	using System.Collections.Generic;
	using Miletia.Manager.Common.Domain.Tasks;
	using Common.Web;

	public class GlobalDataManager : GlobalData
	{
		private static readonly object lockInstance = new object();

		private static GlobalDataManager instance;

		private readonly IList<TaskAssignedPoco> tasksQueueWeb = new List<TaskAssignedPoco>();

		private GlobalDataManager()
		{
		}

		public static GlobalDataManager Instance
		{
			get
			{
				// Every read of Instance takes the lock, so concurrent first calls create only one
				// object.
				lock (lockInstance)
				{
					if (instance == null)
					{
						instance = new GlobalDataManager();
					}
				}

				return instance;
			}
		}

		public IList<TaskAssignedPoco> TasksQueueWeb
		{
			get { return tasksQueueWeb; }
		}
	}
}
