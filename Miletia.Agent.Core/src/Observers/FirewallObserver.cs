/*
 * Reads the device's firewall rules through the agent's command executor on pulse ticks and sends
 * them to the manager's "/firewall" endpoint when they have changed. Tick fetches a FirewallModel
 * and keeps it in _modelToProcess. ProcessModel then runs at once if an API key is present, or
 * later from the ApiKeyInitialized event if not. ProcessModel compares a SHA-256 checksum of the
 * serialized rules with FirewallHash in the agent configuration. It stores the new hash only after
 * the API accepts the rules, so a failed send is tried again on a later tick.
 */
using System;
using Newtonsoft.Json;
using Miletia.Common.Agent;
using Miletia.Common.Api;
using Miletia.Common.Commands.DeviceSecurity;
using Miletia.Common.Logging;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Utils;
using Miletia.Engine.Pulse;

namespace Miletia.Agent.Core.Observers
{
    public class FirewallObserver : IPulseObserver
    {
        private readonly ILogger _logger;
        private readonly IAgentService agentService;
        /// <summary>
        /// Shared between Tick and a deferred ProcessModel. A later tick replaces it, so a deferred
        /// run sends whichever model was fetched last.
        /// </summary>
        private FirewallModel _modelToProcess;

        public int Ratio { get; set; }
        public bool IsAvailable { get; set; }

        public FirewallObserver(IAgentService service)
        {
            Ratio = 60; // 5 minutes
            agentService = service;
            IsAvailable = true;
            _logger = Logger.GetLogger(this);
        }

        public bool Tick()
        {
            // Stays false while a tick runs. The finally block restores it on every exit path,
            // including the early false return.
            IsAvailable = false;

            try
            {
                var command = new FirewallCommand();
                var response = agentService.ExecuteCommand(command);

                // A null ResponseValue also fails this match. A null response would throw here and
                // is logged by the catch below.
                if (!(response.ResponseValue is FirewallModel model))
                {
                    _logger.Error("The firewall command response is not the expected result: " + response.ResponseValue?.Message);
                    return false;
                }

                _modelToProcess = model;
                // Removing the handler first keeps at most one ProcessModel subscription from this
                // instance, however many ticks run before the key arrives.
                agentService.ApiKeyInitialized -= ProcessModel;

                if (string.IsNullOrWhiteSpace(agentService.ApiKey))
                {
                    agentService.ApiKeyInitialized += ProcessModel;
                }
                else
                {
                    ProcessModel();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
            finally
            {
                IsAvailable = true;
            }

            return true;
        }

        private void ProcessModel()
        {
            try
            {
                _logger.Info("Process Firewall rules");

                var serialize = JsonConvert.SerializeObject(_modelToProcess.Rules);
                var incomingFirewallRulesHash = Miletia.Common.Utils.Utils.Checksum(serialize, HashAlgorithmType.Sha256);

                // Equal hashes mean these exact rules were already accepted, so nothing is sent.
                if (agentService.AgentConfiguration.FirewallHash == incomingFirewallRulesHash)
                {
                    _logger.Info("No new firewall rules, sleep until next check (5 minutes)");
                    return;
                }

                IApiRequestHelper apiHelper = Miletia.Common.Utils.Utils.GetApiRequestHelper(agentService);
                // Wait 5 minutes in case the network / api is not available
                if (!agentService.WaitApiAvailable(apiHelper, TimeSpan.FromMinutes(5)))
                {
                    _logger.Error("Can't update firewall rules, the API is not available");
                    return;
                }

                // The body is the same JSON string that was hashed, so the stored hash matches
                // what the manager received.
                Response response = apiHelper.CreateRequest("/firewall")
                    .Create(ref serialize);

                if (response.IsError)
                {
                    _logger.Error($"Can't update firewall rules, the API call failed: {response.Error?.Message}");
                    return;
                }

                _logger.Info($"{_modelToProcess.Rules.Count} firewall rules has been sent to manager");
                agentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.FirewallHash, incomingFirewallRulesHash);
            }
            catch (Exception e)
            {
                // When ProcessModel runs from ApiKeyInitialized, no catch in Tick surrounds the
                // call, so errors stop here.
                _logger.Error("An error occurred while processing firewall model", e);
            }
        }
    }
}
