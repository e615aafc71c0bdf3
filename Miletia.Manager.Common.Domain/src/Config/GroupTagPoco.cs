/*
 * Stores five free-text tags, Tag1 to Tag5, as an entity of its own, with no link to an agent or
 * group declared here.
 */
using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Config
{
	[Serializable()]
	public class GroupTagPoco : Entity
	{
		public virtual string Tag1 { get; set; }

		public virtual string Tag2 { get; set; }

		public virtual string Tag3 { get; set; }

		public virtual string Tag4 { get; set; }

		public virtual string Tag5 { get; set; }

		public GroupTagPoco()
		{
		}
	}
}
