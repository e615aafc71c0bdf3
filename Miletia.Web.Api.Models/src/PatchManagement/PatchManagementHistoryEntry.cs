/*
 * Serializable API record of one patch-management run: its date, the operation result code and a
 * count of updates.
 */
using System;
using Miletia.Common.Api;
using Miletia.Common.PatchManagement.WindowsUpdate;

namespace Miletia.Web.Api.Models.PatchManagement
{
	[Serializable]
	public class PatchManagementHistoryEntry : IApiModel
	{
		// Public properties

		public DateTime Date { get; set; }
		public OperationResultCode ResultCode { get; set; }
		public int Updates { get; set; }
	}
}
