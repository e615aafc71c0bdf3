using System;

namespace Miletia.Web.Manager.Models.Miletia
{
	/// <summary>
	/// Flags enum, so values combine bitwise; each single member must stay a distinct power of two.
	/// </summary>
	[Flags]
	public enum AgentFilter
	{
		None = 0,
		OnlyLegacy = 1,
		OnlyHeritage = 2,
		All = OnlyLegacy | OnlyHeritage,
		// Name the agent moderator uses for None
		Disabled = None
	}
}
