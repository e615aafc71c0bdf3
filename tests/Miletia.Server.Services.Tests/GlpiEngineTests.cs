using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Miletia.Dao.Repository.WebManager;
using Miletia.Glpi;
using Miletia.Glpi.Models;
using Miletia.Manager.Common.Domain.Monitoring;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Miletia.Server.Services.Tests
{
    public class GlpiEngineTests
    {
        [Fact]
        public void AddTicketOpensASessionAndPostsTheTicket()
        {
            var port = FreePort();
            var requests = new List<Tuple<string, string, NameValueHeaders, string>>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = listener.GetContext(); }
                        catch { return; }
                        var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        lock (requests) requests.Add(Tuple.Create(context.Request.HttpMethod, context.Request.Url.AbsolutePath, new NameValueHeaders(context.Request.Headers), body));
                        // The helpdesk answers a new session, then a created ticket whose id this
                        // test makes unreadable so that no database write follows.
                        var answer = context.Request.Url.AbsolutePath.Contains("initSession") ? "{\"session_token\":\"s-123\"}" : "{\"id\":\"none\"}";
                        var bytes = System.Text.Encoding.UTF8.GetBytes(answer);
                        context.Response.StatusCode = context.Request.HttpMethod == "POST" ? 201 : 200;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });

                DaoManagerConfiguration.SetConfig("glpi_config", JsonConvert.SerializeObject(new GlpiModel
                {
                    Url = $"http://127.0.0.1:{port}",
                    UserToken = Miletia.Common.Utils.Utils.EncryptPassWord("user-tok"),
                    Enabled = true
                }));
                var engine = new GlpiEngine();
                var incident = new IncidentManagementPoco { MonitoringRule = new MonitoringRulePoco { AlertLevel = MonitorRuleAlertLevel.High } };

                var error = Assert.Throws<Exception>(() => engine.AddTicket(incident, "Disk full", "C: is \"full\"", null));

                Assert.Contains("valid id", error.Message);
                Assert.Equal(2, requests.Count);
                Assert.Equal("/apirest.php/initSession/", requests[0].Item2);
                Assert.Equal("user_token user-tok", requests[0].Item3["Authorization"]);
                Assert.Equal("POST", requests[1].Item1);
                Assert.Equal("/apirest.php/Ticket/", requests[1].Item2);
                Assert.Equal("s-123", requests[1].Item3["Session-Token"]);
                var ticket = JObject.Parse(requests[1].Item4)["input"];
                Assert.Equal("Disk full", (string)ticket["name"]);
                Assert.Equal(5, (int)ticket["priority"]);
                Assert.Equal(1, (int)ticket["status"]);
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Copy of the request headers, kept after the listener has answered.
        /// </summary>
        private class NameValueHeaders : Dictionary<string, string>
        {
            public NameValueHeaders(System.Collections.Specialized.NameValueCollection headers) : base(StringComparer.OrdinalIgnoreCase)
            {
                foreach (string key in headers)
                {
                    this[key] = headers[key];
                }
            }
        }
    }
}
