/*
 * Data access for auto-download records, found either by an agent's identity (identifier, IP and
 * hostname) or by an agent id and task id pair.
 */
using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.WebManager
{
	public class DaoAutoDownload : DaoBase<AutoDownloadPoco, int>
	{
		public DaoAutoDownload(DaoTransaction transaction)
			: base(transaction)
		{
		}

		/// <summary>
		/// All three values must match exactly, so a change in IP or hostname finds nothing for the
		/// same agent identifier.
		/// </summary>
		public ICollection<AutoDownloadPoco> Find(Guid agentIdentifier, string ip, string hostname)
		{
			return session.QueryOver<AutoDownloadPoco>()
				.Where(x => x.AgentIdentifier == agentIdentifier)
				.And(x => x.IpAddress == ip)
				.And(x => x.Hostname == hostname)
				.List()
				;
		}

		public ICollection<AutoDownloadPoco> Find(int agentId, int taskId)
		{
			// Find by taskId means that task has been started at least once
			return session.QueryOver<AutoDownloadPoco>()
				.Where(x => x.AgentId == agentId)
				.And(x => x.TaskId == taskId)
				.List()
				;
		}
	}
}
