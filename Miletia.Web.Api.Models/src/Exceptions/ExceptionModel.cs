/*
 * Serializable API error that copies an exception's Message and StackTrace; the parameterless
 * constructor leaves both properties null.
 */
using System;
using Miletia.Common.Api;

namespace Miletia.Web.Api.Models.Exceptions
{
	[Serializable]
	public class ExceptionModel : IApiError
	{
		// Constructors

		public ExceptionModel()
		{
		}

		public ExceptionModel(Exception exception)
		{
			Message = exception.Message;
			StackTrace = exception.StackTrace;
		}

		// Public properties

		public string Message { get; set; }
		public string StackTrace { get; set; }
	}
}
