/*
 * Keeps a fixed, case-insensitive set of route templates with a membership check, and defines a
 * serializable exception type that carries a message and an optional inner exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Miletia.Web.Api.Handler
{
	internal static class PublicApiRoutes
	{
		/// <summary>
		/// Only exact whole-string matches count, so callers must pass the template form with
		/// placeholders such as {id}: "API/FIELDS" matches, while "api/fields/" or
		/// "api/v1/compliance/templates/7" do not.
		/// </summary>
		public static bool Contains(string route)
		{
			return Routes.Contains(route);
		}

		private static readonly ISet<string> Routes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"api/v1/monitoring/incidents",
			"api/v1/monitoring/incidents/open",
			"api/v1/monitoring/incidents/notacked",
            "api/v1/compliance/templates",
			"api/v1/compliance/templates/{id}",
			"api/v1/compliance/templates/{id}/devices/compliant",
			"api/v1/compliance/templates/{id}/devices/notcompliant",
			"api/v1/groups/list",
			"api/fields",
			"api/field/{fieldName}/{agentId}",
			"api/field/{fieldName}"
       };
	}

    [Serializable]
    public sealed class PublicApiBadRequestException : Exception
    {
        public PublicApiBadRequestException() { }
        public PublicApiBadRequestException(string message) : base(message) { }
        public PublicApiBadRequestException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Serialization constructor that the runtime calls to rebuild the exception from stored
        /// data.
        /// </summary>
        private PublicApiBadRequestException(
            SerializationInfo info,
            StreamingContext context) 
            : base(info, context) { }
    }
}
