/*
 * Connects the manager to a GLPI server through its REST API. It loads and stores the connection
 * settings, keeps GLPI computers in step with enrolled agents, and opens and closes GLPI tickets
 * for incidents. Each call sends the session token held in _sessionToken. When that token is
 * blank, a method opens a session with InitSession first. When GLPI answers 401, a method either
 * goes through ExecuteGet's single resend, or sleeps, opens a new session and calls itself again
 * with a raised try counter. Computer and ticket ids returned by GLPI are written back to agent
 * and incident records through DAOs bound to the caller's DaoTransaction.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Glpi.Models;
using Miletia.Common.Logging;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.Monitoring;
using System.Net;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Common.Utils;
using System.Security.Authentication;
using Miletia.Common;


namespace Miletia.Glpi
{
    /// <summary>
    /// One engine keeps the configuration it read at construction for its whole life.
    /// SaveConfiguration writes to the store but doesn't reload _glpiModel, so new settings reach
    /// only engines created afterwards.
    /// </summary>
    public class GlpiEngine
    {
         /// <summary>
         /// Session token from the last successful InitSession. It is null before the first session
         /// and an empty string after a refused one. Methods test it with IsNullOrWhiteSpace and
         /// open a session first when it is blank.
         /// </summary>
         private string _sessionToken;

        /// <summary>
        /// Settings read in the constructor, with UserToken already decrypted. It is null when the
        /// stored entry is blank or can't be deserialised.
        /// </summary>
        private readonly GlpiModel _glpiModel;

        public GlpiModel GlpiModel
        {
            get { return _glpiModel; }
        }

        /// <summary>
        /// Key under which DaoManagerConfiguration stores the settings as one JSON string.
        /// </summary>
        private const string DB_KEY = "glpi_config";

        /// <summary>
        /// Logger.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Builds DAOs bound to a given DaoTransaction, so agent and incident updates made here
        /// join the caller's transaction.
        /// </summary>
        private readonly DaoFactory _daoFactory;

        public GlpiEngine()
        {
            _logger = Logger.GetLogger(this, "glpi");
            _daoFactory = new DaoFactory();
            // Configuration is loaded before the handler is attached because the handler reads
            // _glpiModel as soon as an agent enrolls.
            _glpiModel = LoadConfiguration();
            
            // The event is reached through the type name, so it is shared by all engines. Removing
            // this instance's handler before adding it keeps the same engine from being subscribed
            // twice. A handler from another GlpiEngine instance is a different delegate and stays
            // attached.
            Manager.Common.Event.AgentEnrolledEvent.AgentEnrolled -= AgentEnrolledEvent_AgentEnrolled;
            Manager.Common.Event.AgentEnrolledEvent.AgentEnrolled += AgentEnrolledEvent_AgentEnrolled;
        }

        /// <summary>
        /// Adds or links a newly enrolled agent only when Enabled is set and true and
        /// AutoAddNewAgent is on. The sender is used as the transaction; a sender of any other type
        /// becomes null through the as cast. Exceptions are logged and not passed back to the code
        /// that raised the event.
        /// </summary>
        private void AgentEnrolledEvent_AgentEnrolled(object sender, Manager.Common.Event.AgentEnrolledEventArgs e)
        {
            try
            {
                if (this._glpiModel.Enabled.HasValue && _glpiModel.Enabled.Value && _glpiModel.AutoAddNewAgent)
                {
                    //new agent enrolled, so we add it to GLPI
                    this.SynchroComputer(sender as DaoTransaction, e.Agent);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
        }

        private GlpiModel LoadConfiguration()
        {
            // Reads the stored JSON, deserialises it and decrypts UserToken so the REST calls can
            // send it unchanged. A blank entry returns null without logging. A parse or decryption
            // error is logged and also returns null.
            var model = DaoManagerConfiguration.GetConfig(DB_KEY);
            if (!string.IsNullOrWhiteSpace(model))
            {
                try
                {
                    var result =   JsonConvert.DeserializeObject<GlpiModel>(model);
                    if (result != null)
                        result.UserToken = Common.Utils.Utils.DecryptPassWord(result.UserToken);
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }

            return null;
        }

        public void SaveConfiguration(GlpiModel model)
        {
            try
            {
                // The token is encrypted on the passed model itself, so after the call the
                // caller's object holds the encrypted value. The stored form is the one
                // LoadConfiguration decrypts.
                model.UserToken = Common.Utils.Utils.EncryptPassWord(model.UserToken);
                DaoManagerConfiguration.SaveConfig(DB_KEY, JsonConvert.SerializeObject(model));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Any failure is logged and rethrown as a LocalizedException with the
                // settings-save key and the original message.
                throw new LocalizedException("Settings_Glpi_Error_OnSaveConfig", ex.Message);
            }
        }

        /// <summary>
        /// Init session with GLPI
        /// </summary>
        /// <returns></returns>
        /// <exception cref="AuthenticationException"></exception>
        private bool InitSession() {

            // Requests a session from initSession with the user token and stores session_token. A
            // successful reply returns true, and returns false only if its body can't be parsed. A
            // failed reply clears _sessionToken and throws, either the transport exception or an
            // AuthenticationException holding the body. So the if (!InitSession()) checks in
            // callers fire only when the body fails to parse; network and auth failures arrive as
            // exceptions.
            Common.Utils.Utils.EnsureSecurityProtocol(System.Net.SecurityProtocolType.Tls12);
            try
            {
                var client = new RestClient(_glpiModel.Url + "/apirest.php/initSession/");
                client.Timeout = -1;
                var request = new RestRequest(Method.GET);
                request.AddHeader("Authorization", "user_token " + _glpiModel.UserToken);
                IRestResponse response = client.Execute(request);
                if (response.IsSuccessful)
                {
                    try
                    {
                        dynamic res = JObject.Parse(response.Content);
                        // session_token is read through dynamic access. If the property is absent
                        // the token becomes null, which the blank checks in callers treat as no
                        // session.
                        _sessionToken = res.session_token;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                }
                else
                {
                    _logger.Error($"{response.StatusCode} - {response.ErrorMessage} - {response.Content}");
                    _sessionToken = string.Empty;
                    if (response.ErrorException != null)
                        throw response.ErrorException;
                    else
                    {
                        throw new AuthenticationException(response.Content);
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions thrown just above, and any others in this block, are logged here as
                // well and rethrown unchanged.
                _logger.Error(ex);
                throw;
            }
            // Reached only when a successful response couldn't be parsed.
            return false;
        }

        /// <summary>
        /// Sends a GET with the session token. A 401 opens a new session and sends it once more.
        /// </summary>
        private IRestResponse ExecuteGet(RestClient client, bool retry = true)
        {
            // Example: a stale token gets 401. InitSession replaces _sessionToken, and the
            // recursive call builds a new request with the new header and retry false. A second
            // 401 is then returned to the caller as is. If InitSession returns false, the first
            // 401 response is returned.
            var request = new RestRequest(Method.GET);
            request.AddHeader("Session-Token", _sessionToken);
            IRestResponse response = client.Execute(request);
            return retry && response.StatusCode == HttpStatusCode.Unauthorized && InitSession() ? ExecuteGet(client, false) : response;
        }

        /// <summary>
        /// Check if the external link exits
        /// </summary>
        /// <returns></returns>
        /// <exception cref="AuthenticationException"></exception>
        private bool ExternalLinkExists()
        {
            // Opens a session first when none is held. A false result from InitSession becomes an
            // AuthenticationException.
            if (string.IsNullOrWhiteSpace(_sessionToken))
            {
                if (!InitSession())
                    throw new AuthenticationException("Unable to init session from GLPI, can't check the external link");
            }

            // Searches Link items whose name matches the product name from OemConfiguration; GLPI
            // applies the searchText filter.
            var client = new RestClient(_glpiModel.Url + "/apirest.php/Link?searchText[name]=" + Common.OemConfiguration.ProductName);
            client.Timeout = -1;
            IRestResponse response = ExecuteGet(client);
            // A failed search throws, which aborts SynchroComputers before any agent is processed.
            if (!response.IsSuccessful)
            {
                _logger.Error($"{response.StatusCode} - {response.ErrorMessage}");
                throw new Exception("Unable to search the external link from GLPI", response.ErrorException);
            }
            // A body of exactly [] means no match. Any other successful body counts as an existing
            // link.
            if (response.Content != "[]")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Create external link in order to use Deploy with GLPI
        /// </summary>
        /// <param name="cptTry"></param>
        /// <exception cref="Exception"></exception>
        /// <exception cref="AuthenticationException"></exception>
        private void CreateExternalLink(int cptTry = 0)
        {
            if (string.IsNullOrWhiteSpace(_sessionToken))
            {
                if (!InitSession())
                    throw new AuthenticationException("Unable to init session from GLPI, can't create the external link");
            }

            // Creation takes two POSTs: first the Link, then a Link_Itemtype row tying the new
            // link id to the Computer item type. If the second POST fails, the Link from the first
            // stays in GLPI.
            var client = new RestClient(_glpiModel.Url + "/apirest.php/Link/");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Session-Token", _sessionToken);
            request.AddHeader("Content-Type", "application/json");
            // The link targets this manager's DNS name and includes the [FIELD:provconnect]
            // placeholder. AddComputer and UpdateComputer put the agent identifier in the
            // Provconnect field that this placeholder names.
            string body = JsonConvert.SerializeObject(new GlpiExternalLinkRootModel()
            {
                Input = new GlpiExternalLinkModel()
                {
                    Data = string.Empty,
                    IsRecursive = 1,
                    OpenWindow = 1,
                    Name = Common.OemConfiguration.ProductName,
                    Link = "https://" + DaoManagerConfiguration.GetDns() + "/Device/[FIELD:provconnect]#/Monitor/SystemInformations"
                }
            });
            request.AddParameter("application/json", body, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            if (response.IsSuccessful)
            {
                dynamic res = JObject.Parse(response.Content);
                string id = res.id;

                //create the link beetween link and item type
                int linkId;
                // res.id is read as a string and parsed. A missing or non-numeric id throws, and
                // no item type is attached.
                if (int.TryParse(id, out linkId))
                {
                    string bodyLinkType = JsonConvert.SerializeObject(new GlpiExternalLinkTypeRootModel()
                    {
                        Input = new GlpiExternalLinkTypeModel()
                        {
                            LinksId = linkId,
                            ItemType = "Computer"
                        }
                    });
                    client = new RestClient(_glpiModel.Url + "/apirest.php/Link_Itemtype/");
                    client.Timeout = -1;
                    request = new RestRequest(Method.POST);
                    request.AddHeader("Session-Token", _sessionToken);
                    request.AddHeader("Content-Type", "application/json");
                    request.AddParameter("application/json", bodyLinkType, ParameterType.RequestBody);
                    response = client.Execute(request);
                    if (!response.IsSuccessful)
                    {
                        _logger.Error($"{response.StatusCode} - {response.ErrorMessage}");
                        throw new Exception($"Unable to add an item type to the link id {linkId}", response.ErrorException);
                    }
                }
                else
                {
                    throw new Exception("Glpi doesn't provide a valid id for the new link created: " + id); 
                }
            }
            else //error
            {
                _logger.Error($"{response.StatusCode} - {response.ErrorMessage}");
                //invalid session, let's try init again
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Retry pattern shared by the methods below. On 401 the thread blocks for 30
                    // seconds, opens a new session, then recurses with cptTry + 1. Calls with
                    // cptTry 0 to 3 retry, so the POST is sent at most five times; at cptTry 4 the
                    // check fails and it throws. InitSession runs before the count is checked and
                    // can itself throw.
                    System.Threading.Thread.Sleep(30000); //30 sec
                    if (InitSession() && cptTry <= 3)
                    {
                        cptTry++;
                        this.CreateExternalLink(cptTry);
                    }
                    else
                    {
                        throw new Exception("Unable to init session from GLPI, can't continue to create the external link");
                    }
                }
                else
                    throw new Exception("Unable to create external link to GLPI", response.ErrorException);
            }

        }

        /// <summary>
        /// Add computer to glpi
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="daoTransaction"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="Exception"></exception>
        private void AddComputer(Manager.Common.Domain.Config.AgentPoco agent, DaoTransaction daoTransaction, int cptTry = 0)
        {
            // A null agent throws ArgumentException before any session or network work.
            if (agent == null) throw new ArgumentException("agent is null");
            if (string.IsNullOrWhiteSpace(_sessionToken))
            {
                if (!InitSession())
                    throw new Exception("Unable to init session from GLPI, can't continue to add a computer");
            }
            var client = new RestClient(_glpiModel.Url + "/apirest.php/Computer/");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Session-Token", _sessionToken);
            request.AddHeader("Content-Type", "application/json");
            // The new computer is named after the machine and carries the agent identifier in
            // Provconnect, which the external link's placeholder refers to.
            var body = new GlpiComputerModel()
            {
                Input = new GlpiComputerInfosModel() { Name = agent.MachineName, Provconnect = agent.AgentIdentifier.ToString() }
            };
            request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            if (response.IsSuccessful)
            {
                dynamic res = JObject.Parse(response.Content);
                string id = res.id;
                int computerId;
                // The GLPI id is saved on the agent within the caller's transaction. A later sync
                // then finds GlpiComputerId non-zero and checks that id rather than creating a
                // second computer.
                if (int.TryParse(id, out computerId))
                {
                    var daoAgent = _daoFactory.Create<DaoAgent>(daoTransaction);
                    agent.GlpiComputerId = computerId;
                    daoAgent.Update(agent);
                }
                else
                {
                    throw new Exception("Glpi doesn't provide a valid id for the new computer created: " + id);
                }
            }
            else //error
            {
                _logger.Error($"{response.StatusCode} - {response.ErrorMessage}");
                //invalid session, let's try init again
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Same 30 second wait and up to four re-sends as in CreateExternalLink, each
                    // repeating the whole creation.
                    System.Threading.Thread.Sleep(30000); //30 sec
                    if (InitSession() && cptTry <= 3)
                    {
                        cptTry++;
                        this.AddComputer(agent, daoTransaction, cptTry);
                    }
                    else
                    {
                        throw new Exception("Unable to init session from GLPI, can't continue to add a computer");
                    }
                }
                else
                    throw new Exception("Unable to add a computer to GLPI", response.ErrorException);
            }
        }

        /// <summary>
        /// Check if the computer exists inside GLPI
        /// </summary>
        /// <param name="agent"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private bool ComputerExistsInGlpi(Manager.Common.Domain.Config.AgentPoco agent, int cptTry = 0)
        {
            // Id 0 means the agent was never linked, so no request is made and no session is
            // opened.
            if (agent.GlpiComputerId == 0)
                return false;

            if (string.IsNullOrWhiteSpace(_sessionToken))
            {
                if (!InitSession())
                    throw new Exception("Unable to init session from GLPI, can't continue to find a computer");
            }

            // Fetches the computer by its stored id. Only the status code matters; the body is
            // ignored.
            var client = new RestSharp.RestClient($"{_glpiModel.Url}/apirest.php/Computer/{agent.GlpiComputerId}");
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("Session-Token", _sessionToken);
            IRestResponse response = client.Execute(request);
            if(response.IsSuccessful)
            {
                return true;
            }
            else //error
            {
                _logger.Error($"{response.StatusCode} - {response.ErrorMessage}");
                //invalid session, let's try init again
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Same 401 retry with up to four re-sends. The recursive result is returned,
                    // so a later success still yields true.
                    System.Threading.Thread.Sleep(30000); //30 sec
                    if (InitSession() && cptTry <= 3)
                    {
                        cptTry++;
                        return this.ComputerExistsInGlpi(agent, cptTry);
                    }
                    else
                    {
                        throw new Exception("Unable to init session from GLPI, can't continue to search for a computer");
                    }
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // With 404 no computer has that id. Returning false makes SyncSingleComputer
                    // add the agent again and overwrite its GlpiComputerId.
                    _logger.Warn($"Computer with id {agent.GlpiComputerId} doesn't exist inside GLPI");
                    return false;
                }
                else
                    throw new Exception("Unable to search a computer from GLPI", response.ErrorException);

            }

        }

        //synchro 1 computer
        private void SynchroComputer(DaoTransaction daoTransaction, Manager.Common.Domain.Config.AgentPoco agentPoco)
        {
            // Fetches the full computer list even for one agent, because SyncSingleComputer
            // matches by name over that list.
            var daoAgent = _daoFactory.Create<DaoAgent>(daoTransaction);
            var listComputers = GetComputers();
            SyncSingleComputer(daoTransaction, agentPoco, listComputers, daoAgent);
        }

        private void SyncSingleComputer(DaoTransaction daoTransaction, Manager.Common.Domain.Config.AgentPoco agentPoco, List<GlpiComputerInfosModel> computers, DaoAgent daoAgent)
        {
            try
            {
                //since 21.3.14 : synchro by machine name because of linux agents
                var glpiComputer = computers.FirstOrDefault(x => x.Name.ToLower() == agentPoco.MachineName.ToLower());
                // Example: an agent PC-01 with GlpiComputerId 0, and a GLPI computer pc-01 with id
                // 42. Names match and 0 differs from 42, so the agent takes id 42 and
                // UpdateComputer writes its name and identifier to computer 42. With no name match
                // and id 0, AddComputer runs. With a non-zero id, ComputerExistsInGlpi decides:
                // add when unknown, else update when there is no name match or Provconnect is
                // null.
                if (glpiComputer != null && agentPoco.GlpiComputerId != glpiComputer.Id)
                {
                    agentPoco.GlpiComputerId = glpiComputer.Id;
                    daoAgent.Update(agentPoco);

                    //update the machine name, maybe the customer changed it
                    this.UpdateComputer(agentPoco);
                }
                else
                {
                    //agent has no computer id linked, so we add it
                    if (agentPoco.GlpiComputerId == 0)
                    {
                        this.AddComputer(agentPoco, daoTransaction);
                    }
                    else
                    {
                        //check if the computer exists by its id, no? let's add
                        //yes ? let's update
                        if (!ComputerExistsInGlpi(agentPoco))
                            AddComputer(agentPoco, daoTransaction);
                        else
                        {
                            if (glpiComputer == null)
                            {
                                //update computer name / agent identifier
                                UpdateComputer(agentPoco);
                            }
                            else //computer found but no provconnect info : update agentIdentifier 
                            { 
                                if(glpiComputer.Provconnect == null)
                                    UpdateComputer(agentPoco);
                            }
                        }
                            
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so in SynchroComputers the first failing agent stops the
                // loop for all agents after it.
                _logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// synchronize all enrolled agents and glpi computers, this function is called to force the synchronisation
        /// </summary>
        /// <exception cref="LocalizedException"></exception>
        public void SynchroComputers(DaoTransaction daoTransaction)
        {
            // Does nothing unless Enabled is set and true.
            if (!_glpiModel.Enabled.HasValue || !_glpiModel.Enabled.Value)
                return;

            try
            {
                //check if this Glpi Engine has the external link
                if (!ExternalLinkExists())
                {
                    CreateExternalLink();
                }

                var daoAgent = _daoFactory.Create<DaoAgent>(daoTransaction);

                var managerGuid = Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff");
                // The enrolled agent whose identifier equals managerGuid is left out.
                var listAgents = daoAgent.GetAllEnrolled().Where(x => x.AgentIdentifier != managerGuid).ToList();
                // The list is fetched once and shared by every agent. Computers that AddComputer
                // creates during this loop aren't added to it.
                var listComputers = GetComputers();

                foreach (var agentPoco in listAgents)
                {
                    SyncSingleComputer(daoTransaction, agentPoco, listComputers, daoAgent);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Any failure surfaces as a LocalizedException with the sync key and the original
                // message.
                throw new LocalizedException("Settings_Glpi_Error_OnSync", ex.Message);
            }
        }


        /// <summary>
        /// Get list computers from Glpi
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private List<GlpiComputerInfosModel> GetComputers()
        {
            // The list starts empty but is returned only after a successful response; failures
            // throw.
            List<GlpiComputerInfosModel> result = new List<GlpiComputerInfosModel>();
            try
            {
                if (string.IsNullOrWhiteSpace(_sessionToken))
                {
                    if (!InitSession())
                        throw new Exception("Unable to init session from GLPI, can't continue to get computers");
                }

                var client = new RestClient(_glpiModel.Url + "/apirest.php/Computer/");
                client.Timeout = -1;
                // Goes through ExecuteGet, so a 401 gets one fresh session and one resend. The
                // list then holds whatever that single response returns.
                IRestResponse response = ExecuteGet(client);
                if (response.IsSuccessful)
                {
                    //deserialize json string, will be a list of computers
                    result = JsonConvert.DeserializeObject<List<GlpiComputerInfosModel>>(response.Content);
                }
                else
                {
                    _logger.Error($"{response.StatusCode} - {response.ErrorMessage}");
                    throw new Exception("Unable to get computers from GLPI", response.ErrorException);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Update computer info in GLPI
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="cptTry"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="Exception"></exception>
        private void UpdateComputer(Manager.Common.Domain.Config.AgentPoco agent, int cptTry = 0)
        {
            // A null agent throws ArgumentException before any network call.
            if (agent == null) throw new ArgumentException("agent is null");
            if (string.IsNullOrWhiteSpace(_sessionToken))
            {
                if (!InitSession())
                    throw new Exception("Unable to init session from GLPI, can't continue to add a computer");
            }
            // PUT goes to the collection URL. The computer to change is picked by Id in the body,
            // which is agent.GlpiComputerId.
            var client = new RestSharp.RestClient(_glpiModel.Url + "/apirest.php/Computer/");
            client.Timeout = -1;
            var request = new RestRequest(Method.PUT);
            request.AddHeader("Session-Token", _sessionToken);
            request.AddHeader("Content-Type", "application/json");
            // Name and Provconnect are overwritten with the agent's current machine name and
            // identifier.
            var body = new GlpiComputerModel()
            {
                Input = new GlpiComputerInfosModel() { Id = agent.GlpiComputerId, Name = agent.MachineName, Provconnect = agent.AgentIdentifier.ToString() } // this flag is used to create the external link on Glpi for a linked agent
            };
            request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            if (!response.IsSuccessful)
            {
                _logger.Error($"{response.StatusCode} - {response.ErrorMessage}");
                //invalid session, let's try init again
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Same 401 retry with up to four re-sends after 30 second waits.
                    System.Threading.Thread.Sleep(30000); //30 sec
                    if (InitSession() && cptTry <= 3)
                    {
                        cptTry++;
                        this.UpdateComputer(agent, cptTry);
                    }
                    else
                    {
                        throw new Exception("Unable to init session from GLPI, can't continue to update a computer");
                    }
                }
                else
                    throw new Exception("Unable to update a computer to GLPI", response.ErrorException);
            }
        }

        /// <summary>
        /// Add ticket for an incident
        /// </summary>
        /// <param name="incident"></param>
        /// <param name="incidentTitle"></param>
        /// <param name="incidentDescription"></param>
        /// <param name="transaction"></param>
        /// <param name="cptTry"></param>
        /// <exception cref="Exception"></exception>
        public void AddTicket(IncidentManagementPoco incident, string incidentTitle, string incidentDescription, DaoTransaction transaction, int cptTry = 0)
        {
            // Does nothing unless Enabled is set and true.
            if (!_glpiModel.Enabled.HasValue || !_glpiModel.Enabled.Value)
                return;

            if (string.IsNullOrWhiteSpace(_sessionToken))
            {
                if (!InitSession())
                    throw new Exception("Unable to init session from GLPI, can't continue to add a ticket");
            }
            var client = new RestSharp.RestClient(_glpiModel.Url + "/apirest.php/Ticket/");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Session-Token", _sessionToken);
            request.AddHeader("Content-Type", "application/json");
            // The new ticket is sent with status 1 and a priority mapped from the rule's alert
            // level.
            string body = JsonConvert.SerializeObject(new GlpiTicketRootModel() {Input = new GlpiTicketModel() { Name = incidentTitle, Content = incidentDescription.Replace("\"","\\\""), Priority = GetTicketPriorityLevel(incident), Status = 1 } } );

            request.AddParameter("application/json", body, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            if (response.IsSuccessful)
            {
                dynamic res = JObject.Parse(response.Content);
                string id = res.id;
                int ticketId;
                // The ticket id is stored on the incident record read again by incident.Id within
                // the caller's transaction. CloseTicket later addresses the ticket through
                // GlpiTicketId.
                if(int.TryParse(id, out ticketId))
                {
                    var daoIncident = _daoFactory.CreateDaoIncidentManagement(transaction);
                    var storedIncident = daoIncident.Get(incident.Id);
                    storedIncident.GlpiTicketId = ticketId;
                    daoIncident.Update(storedIncident);

                    //link the ticket with the computer
                    AddTicketElement(incident, ticketId);
                }
                else
                {
                    throw new Exception("Glpi doesn't provide a valid id for the new ticket created: " + id);
                }
            }
            else
            {
                _logger.Error($"{response.StatusCode} - {response.ErrorMessage}");
                //invalid session, let's try init again
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // On 401 the whole call repeats with the same arguments, up to four re-sends
                    // after 30 second waits.
                    System.Threading.Thread.Sleep(30000); //30 sec
                    if (InitSession() && cptTry <= 3)
                    {
                        cptTry++;
                        this.AddTicket(incident, incidentTitle, incidentDescription, transaction, cptTry);
                    }
                    else
                    {
                        throw new Exception("Unable to init session from GLPI, can't continue to add a ticket");
                    }
                }
                else
                    throw new Exception("Unable to add a ticket to GLPI", response.ErrorException);
            }
        }

        /// <summary>
        /// Get the right ticket priority level
        /// </summary>
        /// <param name="incident"></param>
        /// <returns></returns>
        private int GetTicketPriorityLevel(IncidentManagementPoco incident)
        {
            // Maps the rule's three alert levels onto GLPI's scale: High gives 5, Normal 3 and Low
            // 2. Any other value leaves 0. incident.MonitoringRule must not be null.
            var result = 0;

            //ticket priority is between 1 (low) to 6 (major) on glpi, on manager we have 3 levels of alert
            switch (incident.MonitoringRule.AlertLevel)
            {
                case MonitorRuleAlertLevel.High:
                    result = 5;
                    break;
                case MonitorRuleAlertLevel.Normal:
                    result = 3;
                    break;
                case MonitorRuleAlertLevel.Low:
                    result = 2;
                    break;
                default:
                    break;
            }

            return result;
        }


        /// <summary>
        /// create the link between the computer and the ticket incident
        /// </summary>
        /// <param name="incident"></param>
        /// <param name="ticketId"></param>
        /// <param name="cptTry"></param>
        /// <exception cref="Exception"></exception>
        private void AddTicketElement(IncidentManagementPoco incident, int ticketId, int cptTry = 0)
        {
            // Sends _sessionToken as it stands, with no blank check. Its only caller in this class
            // is AddTicket, which has a session by then. The ticket is linked to item type
            // Computer with id incident.Agent.GlpiComputerId, which stays 0 for an agent never
            // linked.
            var client = new RestSharp.RestClient(_glpiModel.Url + "/apirest.php/Item_Ticket/");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Session-Token", _sessionToken);
            request.AddHeader("Content-Type", "application/json");
            string body = JsonConvert.SerializeObject(new GlpiTicketElementRootModel() { Input = new GlpiTicketElementModel() { ItemsId = incident.Agent.GlpiComputerId, Itemtype = "Computer", TicketsId = ticketId} });

            request.AddParameter("application/json", body, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            if (!response.IsSuccessful)
            {
                _logger.Error($"{response.StatusCode} - {response.ErrorMessage}");
                //invalid session, let's try init again
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Same 401 retry; the link POST is re-sent up to four times.
                    System.Threading.Thread.Sleep(30000); //30 sec
                    if (InitSession() && cptTry <= 3)
                    {
                        cptTry++;
                        this.AddTicketElement(incident, ticketId, cptTry);
                    }
                    else
                    {
                        throw new Exception("Unable to init session from GLPI, can't continue to add a ticket element");
                    }
                }
                else
                    throw new Exception("Unable to add a ticket element to GLPI", response.ErrorException);
            }
        }

        /// <summary>
        /// Close glpi ticket
        /// </summary>
        /// <param name="incident"></param>
        /// <param name="cptTry"></param>
        /// <exception cref="Exception"></exception>
        public void CloseTicket(IncidentManagementPoco incident, int cptTry = 0)
        {
            // Does nothing unless Enabled is set and true.
            if (!_glpiModel.Enabled.HasValue || !_glpiModel.Enabled.Value)
                return;

            if (string.IsNullOrWhiteSpace(_sessionToken))
            {
                if (!InitSession())
                    throw new Exception("Unable to init session from GLPI, can't continue to add a ticket");
            }
            // The ticket is addressed by incident.GlpiTicketId in the URL and changed with PATCH.
            var client = new RestSharp.RestClient($"{_glpiModel.Url}/apirest.php/Ticket/{incident.GlpiTicketId}");
            client.Timeout = -1;
            var request = new RestRequest(Method.PATCH);
            request.AddHeader("Session-Token", _sessionToken);
            request.AddHeader("Content-Type", "application/json");

             // Sends status 6 together with the recomputed priority. NullValueHandling.Ignore
             // drops members left null in this GlpiTicketModel, so the ticket's name and content
             // are not overwritten.
             string body = JsonConvert.SerializeObject(new GlpiTicketRootModel() { Input = new GlpiTicketModel() { Status = 6, Priority = GetTicketPriorityLevel(incident) } }, Formatting.None,
                            new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore
                            });
            request.AddParameter("application/json", body, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            if (!response.IsSuccessful)
            {
                _logger.Error($"{response.StatusCode} - {response.ErrorMessage}");
                //invalid session, let's try init again
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Same 401 retry with up to four re-sends after 30 second waits.
                    System.Threading.Thread.Sleep(30000); //30 sec
                    if (InitSession() && cptTry <= 3)
                    {
                        cptTry++;
                        this.CloseTicket(incident, cptTry);
                    }
                    else
                    {
                        throw new Exception("Unable to init session from GLPI, can't continue to close a ticket");
                    }
                }
                else
                    throw new Exception("Unable to close a ticket in GLPI", response.ErrorException);
            }
        }
    }
}
