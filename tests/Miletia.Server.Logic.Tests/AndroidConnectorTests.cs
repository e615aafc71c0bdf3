using Google.Apis.Auth.OAuth2;
using Miletia.AndroidDevicesManagement.gapi.connectors;
using Miletia.AndroidDevicesManagement.gapi.models.policies;
using Miletia.AndroidDevicesManagement.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Miletia.Server.Logic.Tests
{
    public class AndroidConnectorTests
    {
        private sealed class Project : IProject
        {
            public string Identifier => "project-1";

            public ICredential Credential { get; } = GoogleCredential.FromAccessToken("token-1");
        }

        [Fact]
        public void PolicyPatchReachesTheServiceWithForcedReportingSettings()
        {
            using (var service = new HttpStandIn(18082, 200, "{\"name\":\"enterprises/LC01/policies/default\",\"version\":\"3\"}"))
            {

                var result = new ConnectorFactory(new Project()).CreateForPolicies()
                    .Patch("enterprises/LC01/policies/default", new Policy { ScreenCaptureDisabled = true });

                Assert.Equal("enterprises/LC01/policies/default", result.Name);
                Assert.StartsWith("PATCH /v1/enterprises/LC01/policies/default", service.Requests[0].Key);
                var sent = JObject.Parse(service.Requests[0].Value);
                Assert.True((bool)sent["screenCaptureDisabled"]);
                Assert.True((bool)sent["statusReportingSettings"]["softwareInfoEnabled"]);
                Assert.True((bool)sent["statusReportingSettings"]["networkInfoEnabled"]);
            }
        }
    }
}
