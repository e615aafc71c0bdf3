/*
 * Bit-flag caller kinds; AllAuthenticated and All combine them for grouped checks.
 */
using System;

namespace Miletia.Web.Api.Miscellaneous
{
	[Flags]
	public enum ApiUserType
	{
		Anonymous = 1 << 0,
		User = 1 << 1,
		Device = 1 << 2,
		AllAuthenticated = User | Device,
		All = Anonymous | AllAuthenticated
	}
}
