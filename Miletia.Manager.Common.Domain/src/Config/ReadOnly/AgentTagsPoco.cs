/*
 * Light projection of an agent's manual and automatic tag values, together with its identifier,
 * enrollment state and OS family. It carries no TagAutoNCommand fields and no group links, so only
 * the tag values can be read through it.
 */
using System;
using Miletia.Manager.Common.Domain.Common;


namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
	public class AgentTagsPoco : Entity
	{
		public virtual Guid AgentIdentifier { get; set; }

		public virtual string Tag1 { get; set; }

		public virtual string Tag2 { get; set; }

		public virtual string Tag3 { get; set; }

		public virtual string Tag4 { get; set; }

		public virtual string Tag5 { get; set; }

		public virtual string TagAuto1 { get; set; }

		public virtual string TagAuto2 { get; set; }

		public virtual string TagAuto3 { get; set; }

		public virtual string TagAuto4 { get; set; }

		public virtual string TagAuto5 { get; set; }

		public virtual EnrollementState EnrollementState { get; set; }

		public virtual OSFamily OSFamily { get; set; }
		public AgentTagsPoco()
		{
		}
	}
}
