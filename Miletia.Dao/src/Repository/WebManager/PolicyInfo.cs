/*
 * Holds a recipe's notification count and latest creation date.
 */
using System;

namespace Miletia.Dao.Repository.WebManager
{
	public class PolicyInfo
	{
		public int TotalRunCount { get; set; }

		public DateTime LastRunningDate { get; set; }
	}
}
