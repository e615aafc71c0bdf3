using System;

namespace Miletia.Web.Api.Miscellaneous
{
	/// <summary>
	/// A route value that does not match the pattern makes the route not match.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class ConstraintAttribute : Attribute
	{
		public ConstraintAttribute(string name, string pattern)
		{
			Name = name;
			Pattern = pattern;
		}

		public string Name { get; }

		public string Pattern { get; }
	}
}
