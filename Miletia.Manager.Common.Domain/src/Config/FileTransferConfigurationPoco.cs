/*
 * Holds four per-agent file-transfer speed limits, two direct and two global. Each is an int with
 * no unit or range enforced, and the record links to one AgentPoco through Agent.
 */
using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Config
{
	[Serializable()]
	public class FileTransferConfigurationPoco : Entity
	{
		public virtual AgentPoco Agent { get; set; }

		public virtual int DirectSpeedDownloadLimit { get; set; }

		public virtual int DirectSpeedUploadLimit { get; set; }

		public virtual int DirectGlobalSpeedDownloadLimit { get; set; }

		public virtual int DirectGlobalSpeedUploadLimit { get; set; }

		public FileTransferConfigurationPoco() { }
	}
}
