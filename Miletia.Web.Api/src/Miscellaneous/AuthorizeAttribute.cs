using System;

namespace Miletia.Web.Api.Miscellaneous
{
	/// <summary>
	/// The user must hold one of the comma-separated roles.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class AuthorizeAttribute : Attribute
	{
		public string Roles { get; set; }
	}
}
