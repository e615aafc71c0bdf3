/*
 * Hands out the REST connectors for the Android Management resources, each bound to the one
 * project given at construction, so every connector it creates authenticates with that project's
 * credential.
 */
using Miletia.AndroidDevicesManagement.Models;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.connectors
{
	internal class ConnectorFactory
	{
		private readonly IProject _project; 

		/// <summary>
		/// A null project is rejected here, so no Create method can pass one on.
		/// </summary>
		public ConnectorFactory(IProject project)
		{
			if (project == null) throw new ArgumentNullException(nameof(project));

			this._project = project;
		}

		/// <summary>
		/// Each call builds a new connector; none are cached or shared between calls.
		/// </summary>
		internal SignupUrlsConnector CreateForSignupUrls()
		{
			return new SignupUrlsConnector(this._project);
		}

		internal EnterprisesConnector CreateForEnterprises()
		{
			return new EnterprisesConnector(this._project);
		}

		internal PoliciesConnector CreateForPolicies()
		{
			return new PoliciesConnector(this._project);
		}

		internal TopicsConnector CreateForTopics()
		{
			return new TopicsConnector(this._project);
		}

		internal SubscriptionsConnector CreateForSubscriptions()
		{
			return new SubscriptionsConnector(this._project);
		}

		public EnrollmentTokensConnector CreateForEnrollmentTokens()
		{
			return new EnrollmentTokensConnector(this._project);
		}

		public DevicesConnector CreateForDevices()
		{
			return new DevicesConnector(this._project);
		}

		public WebTokensConnector CreateForWebTokens()
		{
			return new WebTokensConnector(this._project);
		}

		public ApplicationsConnector CreateForApplications()
		{
			return new ApplicationsConnector(this._project);
		}
	}
}
