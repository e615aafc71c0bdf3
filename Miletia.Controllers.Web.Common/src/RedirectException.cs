/*
 * Exception carrying a redirect target and its data; it sets no message.
 */
using System;

namespace Miletia.Controllers.Web.Common
{
	public sealed class RedirectException : Exception
	{
		public string Target { get; set; }
		public object TargetData { get; set; }
    }
}
