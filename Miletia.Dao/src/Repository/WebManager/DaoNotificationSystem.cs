/*
 * Data access for NotificationSystemPoco records, marked Obsolete, adding nothing beyond the base
 * class.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.WebManager
{
	[Obsolete]
	public class DaoNotificationSystem : DaoBase<NotificationSystemPoco, int>
	{
		public DaoNotificationSystem(DaoTransaction transaction)
			: base(transaction)
		{
		}
	}
}
