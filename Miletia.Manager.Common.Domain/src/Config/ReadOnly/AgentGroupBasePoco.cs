/*
 * Flat projection of an agent's identifier, machine name, OS family and group placement. Group and
 * the seven levels are held as ints here, where AgentPoco holds GroupManual objects.
 */
using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
	public class AgentGroupBasePoco : Entity
	{
		public virtual Guid AgentIdentifier { get; set; }

		/// <summary>
		/// Group is nullable and reads null when missing, but GroupLevel1 to GroupLevel7 are plain
		/// ints and read 0 when unset.
		/// </summary>
		public virtual int? Group { get; set; }

		public virtual string MachineName { get; set; }

		public virtual OSFamily OSFamily { get; set; }


		public virtual int GroupLevel1 { get; set; }

		public virtual int GroupLevel2 { get; set; }

		public virtual int GroupLevel3 { get; set; }

		public virtual int GroupLevel4 { get; set; }

		public virtual int GroupLevel5 { get; set; }

		public virtual int GroupLevel6 { get; set; }

		public virtual int GroupLevel7 { get; set; }

		public AgentGroupBasePoco()
		{
		}
	}
}
