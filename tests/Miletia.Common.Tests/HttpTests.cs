using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Miletia.Common.Api;
using Miletia.Common.Communication;
using Xunit;

namespace Miletia.Common.Tests
{
    public class HttpTests
    {
        public class Item : IApiModel
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// Serves one request on 127.0.0.1 and records its method, Authorization header and body.
        /// </summary>
        private sealed class OneShotServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly string Url;
            public string Method, Authorization, Body;
            public readonly Task Served;

            public OneShotServer(int status, string reply, bool chunked = false)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                Served = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    Method = context.Request.HttpMethod;
                    Authorization = context.Request.Headers["Authorization"];
                    using (var reader = new StreamReader(context.Request.InputStream))
                        Body = reader.ReadToEnd();
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.StatusCode = status;
                    if (chunked) context.Response.SendChunked = true; else context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
            }

            public void Dispose()
            {
                listener.Close();
            }
        }

        [Fact]
        public void RestClientPostsModelWithAgentTokenAndReadsCreatedModel()
        {
            var agent = Guid.NewGuid();
            using (var server = new OneShotServer(201, "{\"Name\":\"created\"}"))
            {
                var response = new ApiRequestHelper(new Uri(server.Url), null, agent, "key")
                    .CreateRequest("items").Create<Item, Item>(new Item { Name = "sent" });
                server.Served.Wait(5000);

                Assert.Equal("POST", server.Method);
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(agent + ":key")), server.Authorization);
                Assert.Contains("\"Name\":\"sent\"", server.Body);
                Assert.False(response.IsError);
                Assert.Equal(HttpStatusCode.Created, response.StatusCode);
                Assert.Equal("created", response.Model.Name);
            }
        }

        [Fact]
        public void RestClientReadsTheModelOfAChunkedReply()
        {
            using (var server = new OneShotServer(200, "{\"Name\":\"listed\"}", true))
            {
                var response = new ApiRequestHelper(new Uri(server.Url), null, Guid.NewGuid(), "key")
                    .CreateRequest("items").Get<Item>();

                Assert.Equal("listed", response.Model?.Name);
            }
        }

        [Fact]
        public void RestClientTurnsRefusedStatusIntoApiError()
        {
            var error = "{\"$type\":\"Miletia.Common.Api.ApiError, Miletia.Common\",\"Message\":\"quota reached\"}";
            using (var server = new OneShotServer(409, error))
            {
                var response = new ApiRequestHelper(new Uri(server.Url), null, Guid.NewGuid(), "key")
                    .CreateRequest("items").Create(new Item { Name = "sent" });

                Assert.True(response.IsError);
                Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
                Assert.Equal("quota reached", response.Error.Message);
            }
        }

        [Fact]
        public void TransportPostsParametersAndReturnsTheResponseStream()
        {
            using (var server = new OneShotServer(200, "pulse-ok"))
            {
                var result = new TransportHttp(server.Url.TrimEnd('/')).Send("Handler.ashx", null, Encoding.UTF8.GetBytes("agent=1"));
                server.Served.Wait(5000);

                Assert.Equal("POST", server.Method);
                Assert.Equal("agent=1", server.Body);
                using (var reader = new StreamReader(Assert.IsAssignableFrom<Stream>(result)))
                    Assert.Equal("pulse-ok", reader.ReadToEnd());
            }
        }

        [Fact]
        public void TransportRefusesAnUnknownSelfSignedCertificateAndAcceptsTheEnrolledOne()
        {
            var certificate = new X509Certificate2(Convert.FromBase64String(SelfSigned));
            var enrolled = Path.Combine(Directory.GetCurrentDirectory(), "miletia_certificate.cer");
            File.Delete(enrolled);
            try
            {
                Assert.False(TransportHttp.ValidateRemoteCertificate(null, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));

                File.WriteAllBytes(enrolled, certificate.RawData);
                new TransportHttp("http://127.0.0.1").RemoveCertificate();
                Assert.True(TransportHttp.ValidateRemoteCertificate(null, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
            }
            finally
            {
                File.Delete(enrolled);
                new TransportHttp("http://127.0.0.1").RemoveCertificate();
            }
        }

        [Fact]
        public void TransportRefusesAnUnknownSelfSignedCertificateOnTheCertificateFetch()
        {
            var certificate = new X509Certificate2(Convert.FromBase64String(SelfSigned));
            var enrolled = Path.Combine(Directory.GetCurrentDirectory(), "miletia_certificate.cer");
            File.Delete(enrolled);
            new TransportHttp("http://127.0.0.1").RemoveCertificate();
            var fetch = WebRequest.Create("https://127.0.0.1/enlistmenthandler.ashx/getcertificat");

            Assert.False(TransportHttp.ValidateRemoteCertificate(fetch, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }

        private const string SelfSigned = "MIICDDCCAXWgAwIBAgIUVZ0rvNXTz+wzCGht+Kt4aKxHXwIwDQYJKoZIhvcNAQELBQAwFzEVMBMGA1UEAwwMbWlsZXRpYS10ZXN0MCAXDTI2MTIxNDAwMTIzOFoYDzIxMjYxMTIwMDAxMjM4WjAXMRUwEwYDVQQDDAxtaWxldGlhLXRlc3QwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBANdQ0cGL0k+FrW8pbTuQgZyLti3WdT/ZDB5nerqmSthV6vOhXo1Hv3r3/HiWimIp1pUaRGb6s/KBAWlgwKJaY/CHsDV4gZN5mqaimetQ+Vkq9HvUdN+Du9xJCg3xbiI4ZTqm+cU1KlciW/OqaDgNMNgGFrK2c2SEgMjNQAGrrbm1AgMBAAGjUzBRMB0GA1UdDgQWBBTV93XeuLkJsn6BUXy+KYIyWQ1wgDAfBgNVHSMEGDAWgBTV93XeuLkJsn6BUXy+KYIyWQ1wgDAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBADADR3+6xs0YWLbPLB/Z1NCn/Mns9kwr6pvrQuuA7nXs3eHpJa5gWPI6hMcsuwBT/lF5hFQh0ze7vdX8QkAlMnC7j8P/wfNedL1q5w+stFWsva/XqE9exIb+6iEJ1ub+gjqd2H5DSzPkTD3E7Z2Y6gfmYVClNCcwwq2GV8hlbnXf";
    }
}
