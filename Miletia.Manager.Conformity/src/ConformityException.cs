using System;


namespace Miletia.Manager.Conformity
{
	/// <summary>
	/// The params overload runs string.Format, so braces in the format must match the supplied
	/// values or construction throws.
	/// </summary>
	public class ConformityException : Exception
	{

		/// <summary>Creation of a new exception.</summary>
		public ConformityException(string message) : base(message) { }

		/// <summary>Creation of a new exception.</summary>
		public ConformityException(string format, params object[] args) : base(string.Format(format, args)) { }

	}
}
