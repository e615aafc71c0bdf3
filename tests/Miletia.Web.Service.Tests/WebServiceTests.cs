using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Collections.Generic;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Web.Service.Soap;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Miletia.Web.Service.Tests
{
    [Collection("WebService")]
    public class WebServiceTests
    {
        private const string Projections = "projections=Agent.MachineName";

        private readonly WebServiceFixture _service;

        public WebServiceTests(WebServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void DevicesJsonWithGoodCredentialsReturnsTheStoredAgentsButNotTheRemovedOne()
        {
            using (var client = _service.Client(WebServiceFixture.Login, WebServiceFixture.Password))
            {
                var response = client.GetAsync("devices.json?" + Projections).Result;
                var body = response.Content.ReadAsStringAsync().Result;

                Assert.True(response.StatusCode == HttpStatusCode.OK, body);
                Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
                Assert.True(_service.Agents.SequenceEqual(JArray.Parse(body).Select(x => (string)x["Agent.MachineName"]).OrderBy(x => x)), body);
            }
        }

        [Fact]
        public void DevicesCsvWithGoodCredentialsReturnsTheStoredAgents()
        {
            using (var client = _service.Client(WebServiceFixture.Login, WebServiceFixture.Password))
            {
                var response = client.GetAsync("devices.csv?" + Projections).Result;
                var body = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.StatusCode == HttpStatusCode.OK, body);

                var lines = body.Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new[] { "sep=;", "Agent.MachineName" }, lines.Take(2));
                Assert.Equal(_service.Agents.Select(x => x + ";"), lines.Skip(2).OrderBy(x => x));
            }
        }

        [Fact]
        public void WrongCredentialsGet401()
        {
            using (var client = _service.Client(WebServiceFixture.Login, "wrong"))
            {
                var response = client.GetAsync("devices.json?" + Projections).Result;

                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                Assert.Contains("BASIC", response.Headers.WwwAuthenticate.ToString());
            }
        }

        [Fact]
        public void UnknownEntityIsAnsweredWithAnError()
        {
            using (var client = _service.Client(WebServiceFixture.Login, WebServiceFixture.Password))
            {
                var body = client.GetStringAsync("gadgets.json?" + Projections).Result;

                Assert.Contains("Requested entity -Gadget- was not found", body);
            }
        }

        [Fact]
        public void SoapGetDatasReturnsTheSameRowsAsRest()
        {
            string rest;
            using (var client = _service.Client(WebServiceFixture.Login, WebServiceFixture.Password))
            {
                rest = client.GetStringAsync("agents.json?" + Projections).Result;
            }

            var response = Assert.IsType<ValidResponse>(Soap(x => x.GetDatas(AgentsRequest("web service test agents"), ExportType.JSON)));

            Assert.Equal(JArray.Parse(rest).OrderBy(x => x.ToString()), JArray.Parse((string)response.Data).OrderBy(x => x.ToString()), JToken.EqualityComparer);
        }

        [Fact]
        public void RequestStoredBySoapIsExportedAsTemplate()
        {
            Soap(x => x.GetDatas(AgentsRequest("web service template"), ExportType.JSON));

            using (var client = _service.Client(WebServiceFixture.Login, WebServiceFixture.Password))
            {
                var body = client.GetStringAsync("export.json?template=web%20service%20template").Result;

                Assert.Equal(_service.Agents, JArray.Parse(body).Select(x => (string)x["Agent.MachineName"]).OrderBy(x => x));
            }
        }

        [Fact]
        public void RequestUpdatedBySoapIsExportedAsCsvTemplateOneLinePerAgent()
        {
            Soap(x => x.GetDatas(AgentsRequest("web service csv template"), ExportType.JSON));
            // The same name again, with UpdateIfExist: the stored request is updated, then read.
            Assert.IsType<ValidResponse>(Soap(x => x.GetDatas(AgentsRequest("web service csv template"), ExportType.CSV)));

            using (var client = _service.Client(WebServiceFixture.Login, WebServiceFixture.Password))
            {
                var body = client.GetStringAsync("export.csv?template=web%20service%20csv%20template").Result;

                var lines = body.Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new[] { "sep=;", "Agent.MachineName" }, lines.Take(2));
                Assert.Equal(_service.Agents.Select(x => x + ";"), lines.Skip(2).OrderBy(x => x));
            }
        }

        private static RequestModel AgentsRequest(string name) => new RequestModel
        {
            Name = name,
            Entity = RequestEntity.Agent,
            Projections = new List<Projection> { new Projection { Field = "Agent.MachineName" } },
            UpdateIfExist = true
        };

        private ModelResponse Soap(System.Func<ISoapWebService, ModelResponse> call)
        {
            var factory = new ChannelFactory<ISoapWebService>(new BasicHttpBinding(), new EndpointAddress(_service.BaseUrl + SoapWebService.Service));
            try
            {
                return call(factory.CreateChannel());
            }
            finally
            {
                factory.Abort();
            }
        }
    }
}
