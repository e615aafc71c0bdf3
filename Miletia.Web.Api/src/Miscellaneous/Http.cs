/*
 * Bit-flag HTTP methods, so several can be OR-ed into one value.
 */
using System;

namespace Miletia.Web.Api.Miscellaneous
{
	[Flags]
	public enum Http
	{
		HEAD = 1 << 0,
		GET = 1 << 1,
		POST = 1 << 2,
		PUT = 1 << 3,
		DELETE = 1 << 4
	}
}
