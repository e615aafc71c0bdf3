/*
 * Sends command responses and monitoring responses to the manager through the agent service, and
 * keeps what fails to send. Ordinary responses are queued in memory by WebGuid and also written as
 * one file per guid under a folder in the current directory. Each SendResponse call reloads those
 * files, retries the queue, sends the new response and then sets CanReboot from whether anything
 * is left. Monitoring responses are queued only in memory and keyed by their Date. When the
 * manager answers null, the monitoring rule behind the response is stopped and removed instead.
 * One shared instance is built lazily by GetInstance and dropped by ClearInstance.
 */
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models.Common;
using Miletia.Common.Serialization;
using Miletia.Common.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace Miletia.Agent.Core
{
	/// <summary>
	/// Class that handle the response
	/// </summary>
	internal class ResponseEngine
    {
		#region Fields
		/// <summary>
		/// Guards the creation and reset of the shared instance, and also the adds to and removals
		/// from the monitoring queue.
		/// </summary>
		private static readonly object lockInstance = new object();
		private static ResponseEngine instance;
		private readonly AgentService service;

		/// <summary>
		/// Responses to send to the manager
		/// </summary>
		private readonly IDictionary<Guid, CommandResponse> responsesQueue = new Dictionary<Guid, CommandResponse>();
		/// <summary>
		/// Monitoring responses to send to the manager
		/// </summary>
		private readonly IDictionary<DateTime, CommandResponse> responsesQueueMonitoring = new Dictionary<DateTime, CommandResponse>();

		/// <summary>
		/// Resolved from the current directory when the engine is constructed. Nothing here creates
		/// the folder, so while it is missing, saving fails with a logged error and loading returns
		/// nothing.
		/// </summary>
		private readonly string unsentResponsesFolder = string.Format("{0}{1}ResponsesNotSended", Directory.GetCurrentDirectory(), Path.DirectorySeparatorChar);
		#endregion
		#region Constructor

		/// <summary>
		/// Later calls return the first instance and ignore their service argument until
		/// ClearInstance resets it.
		/// </summary>
		public static ResponseEngine GetInstance(AgentService service)
		{
			lock (lockInstance)
			{
				if (instance == null)
				{
					instance = new ResponseEngine(service);
				}
			}
			return instance;
		}

		 /// <summary>
		 /// The next GetInstance builds an engine with empty in-memory queues, while files on disk
		 /// remain and are reloaded by the next SendResponse.
		 /// </summary>
		 internal static void ClearInstance()
		{
			lock (lockInstance)
			{
				instance = null;
			}
		}
		private ResponseEngine(AgentService service)
		{
			// Singleton
			// private constructor

			this.service = service;
		}
		#endregion

		#region PublicMethods

		/// <summary>
		/// While the hello has not succeeded this does nothing, and the given response is neither
		/// sent nor saved.
		/// </summary>
		public void SendResponse(CommandResponse response = null)

        {
            Logger.GetLogger(this).Debug("IsLocalServer: {0}", service.AgentInfo.IsLocalServer);
            Logger.GetLogger(this).Debug("isPersistantMode: {0}", service.AgentInfo.IsInPersistance);
            Logger.GetLogger(this).Debug("ManagerHandlerURL: {0}", service.AgentConfiguration.ManagerHandlerURL);

            if (service.IsHelloSucceeded)
            {
                // Set this flag to false at the beginning to avoid a reboot if there is a POSSIBLE
                // problem with the files on the disk.
                service.CanReboot = false;
                // Responses saved by earlier failed sends are merged in, and a guid already queued
                // keeps its in-memory object.
                List<CommandResponse> responseFromFile = this.LoadResponsesFromFile();
                foreach (CommandResponse commandResponse in responseFromFile)
                {
                    if (!responsesQueue.ContainsKey(commandResponse.WebGuid))
                    {
                        responsesQueue.Add(commandResponse.WebGuid, commandResponse);
                    }
                }

                if (responsesQueue.Count > 0)
                {
                    Logger.GetLogger(this).Info("{0} responses to send to the web server", responsesQueue.Count);
                    // Loops over a copy of the values because successful sends remove entries
                    // during the loop. A failed send leaves the response queued and its file on
                    // disk for the next call.
                    foreach (CommandResponse responseQueue in new List<CommandResponse>(responsesQueue.Values))
                    {
                        string typeResponse = responseQueue.GetType().Name;
                        string guid = responseQueue.WebGuid.ToString();

                        Logger.GetLogger(this).Info("Send response for command: {0} - {1}", typeResponse, guid);
                        if (service.Manager.ManagerCommunication.SendResponse(responseQueue))
                        {
                            Logger.GetLogger(this).Info("Response sent, remove it on the queue of response: {0} - {1}", typeResponse, guid);
                            responsesQueue.Remove(responseQueue.WebGuid);
                            this.RemoveFileFromDisk(responseQueue);
                        }
                    }
                }

                // The new response is sent after the backlog. On failure it is written to disk
                // before being queued, so it outlives ClearInstance or a restart.
                if (response != null)
                {
                    string typeResponse = response.GetType().Name;
                    string guid = response.WebGuid.ToString();

                    Logger.GetLogger(this).Info("Send response for command: {0} - {1}", typeResponse, guid);
                    if (!service.Manager.ManagerCommunication.SendResponse(response))
                    {
                        Logger.GetLogger(this).Warn("Response NOT sent, add it on the queue of response: {0} - {1}", typeResponse, guid);
                        try
                        {
                            SaveResponseInFile(response);
                            if (!responsesQueue.ContainsKey(response.WebGuid))
                            {
                                responsesQueue.Add(response.WebGuid, response);
                            }
                        }
                        catch (OutOfMemoryException ex)
                        {
                            Logger.GetLogger(this).Error(ex);
                        }
                    }
                }

                // Reboot is allowed only when nothing is left unsent. For example, 3 queued
                // responses with 2 sent and 1 failed leave Count 1 and CanReboot false.
                service.CanReboot = responsesQueue.Count == 0;
                Logger.GetLogger(this).Debug("this.service.CanReboot => {0}", service.CanReboot);

                if (responsesQueue.Count > 0)
                {
                    Logger.GetLogger(this).Info("{0} responses remaining to send to the web server", responsesQueue.Count);
                }
                // Unenrollment is finished on this call even when responses are still queued.
                if (service.WaitingUnenrollment)
                {
                    Logger.GetLogger(this).Info("Finish response for unlistment request");
                    service.FinishUnenrollmentFromServer();
                }
            }
        }

        /// <summary>
        /// Skipped entirely for a local server or before a successful hello. The manager's reply is
        /// read three ways: true means delivered, false means keep the response for a retry, and
        /// null means the manager rejected it and its rule is stopped.
        /// </summary>
        public void SendResponseMonitoring(CommandResponse response)
        {
            if (service.AgentInfo.IsLocalServer || !service.IsHelloSucceeded)
            {
                return;
            }
            Logger.GetLogger(this).Info("Send response monitoring to the web server");

            if (responsesQueueMonitoring.Count > 0)
            {
                // Queued monitoring responses are retried before the new one. True removes the
                // entry, null stops the rule and removes the entry, and false leaves the entry
                // queued.
                foreach (KeyValuePair<DateTime, CommandResponse> pair in Miletia.Common.Utils.Utils.Clone(responsesQueueMonitoring))
                {
                    bool? monitoringCanceled = service.Manager.ManagerCommunication.SendResponseMonitoring(pair.Value);
                    if (!monitoringCanceled.HasValue || monitoringCanceled.Value)
                    {
                        if (monitoringCanceled.HasValue)
                        {
                            this.RemoveMonitoringResponse(pair.Key);
                        }
                        else
                        {
                            Logger.GetLogger(this).Warn("SEND QUEUE ALERTS: Manager reject the monitoring response, remove the rule and alert from the agent");
                            // ResponseValue is cast to ModelMonitoring to take the MonitorRuleGuid
                            // of the single rule to stop and remove, and the command is run
                            // through the agent service.
                            Miletia.Common.Commands.Monitoring.MonitoringRuleCommand stopRuleRequest = new Miletia.Common.Commands.Monitoring.MonitoringRuleCommand();
                            stopRuleRequest.Model = new MonitoringRuleModel() { Actions = MonitoringRuleActions.StopRulesAndRemove,
                                MonitorRules = new List<Miletia.Common.Monitoring.MonitorRule>() { new Miletia.Common.Monitoring.MonitorRule()
                                        {Guid = ((Miletia.Common.Models.ModelMonitoring) pair.Value.ResponseValue).MonitorRuleGuid }}};

                            this.service.ExecuteCommand(stopRuleRequest);
                            this.RemoveMonitoringResponse(pair.Key);
                        }
                    }
                }
            }
            bool? monitoringCanceledResponse = service.Manager.ManagerCommunication.SendResponseMonitoring(response);
            // Only an explicit false queues the response. Because the key is the response Date, a
            // second response with the same timestamp is not added while the first is queued.
            if (monitoringCanceledResponse.HasValue && !monitoringCanceledResponse.Value)
            {
                lock (lockInstance)
                {
                    if (!responsesQueueMonitoring.ContainsKey(response.Date))
                    {
                        try
                        {
                            responsesQueueMonitoring.Add(response.Date, response);
                        }
                        catch (OutOfMemoryException ex)
                        {
                            Logger.GetLogger(this).Error(ex);
                        }
                    }
                }
            }
            else if (!monitoringCanceledResponse.HasValue)
            {
                // Null means rejection here too, so the rule behind the new alert is stopped and
                // the alert is not queued.
                Logger.GetLogger(this).Warn("SEND NEW ALERT: Manager reject the monitoring response, remove the rule and alert from the agent");
                Miletia.Common.Commands.Monitoring.MonitoringRuleCommand stopRuleRequest = new Miletia.Common.Commands.Monitoring.MonitoringRuleCommand();
                stopRuleRequest.Model = new MonitoringRuleModel()
                {
                    Actions = MonitoringRuleActions.StopRulesAndRemove,
                    MonitorRules = new List<Miletia.Common.Monitoring.MonitorRule>() { new Miletia.Common.Monitoring.MonitorRule()
                    {Guid = ((Miletia.Common.Models.ModelMonitoring) response.ResponseValue).MonitorRuleGuid }}
                };

                this.service.ExecuteCommand(stopRuleRequest);
            }
        }

        private void RemoveMonitoringResponse(DateTime key)
        {
            lock (lockInstance)
            {
                responsesQueueMonitoring.Remove(key);
            }
        }

        private void SaveResponseInFile(CommandResponse response)
        {
            // The path is the folder, a separator and the WebGuid, the same path
            // RemoveFileFromDisk deletes and LoadResponsesFromFile reads back.
            string filename = string.Format("{0}{1}{2}", unsentResponsesFolder, Path.DirectorySeparatorChar, response.WebGuid);
            Logger.GetLogger().Debug("Save response in file {0}", filename);
            try
            {
                // An existing file for the guid is kept as it is, so a response that fails on
                // several calls is written only once.
                if (!File.Exists(filename))
                {
                    byte[] byteResponse = Serializer.GetSerializer().Serialize(response);

                    using (FileStream streamOut = new FileStream(filename, FileMode.Create))
                    {
                        streamOut.Write(byteResponse, 0, byteResponse.Length);

                        streamOut.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the caller still queues the response in memory.
                Logger.GetLogger().Error(string.Format("Failed to save response {0} to the disk", response.WebGuid), ex);
            }
        }

        /// <summary>
        /// Returns an empty list when the folder is missing or cannot be listed, because the outer
        /// catch takes that error.
        /// </summary>
        private List<CommandResponse> LoadResponsesFromFile()
        {
            List<CommandResponse> commandResponseList = new List<CommandResponse>();
            try
            {
                // An unreadable file is logged and skipped, and the remaining files are still
                // loaded.
                foreach (string filename in Directory.GetFiles(unsentResponsesFolder))
                {
                    try
                    {
                    using (FileStream fileStream = new FileStream(filename, FileMode.Open))
                    {
                        // Files that deserialize to something other than a CommandResponse are
                        // skipped with a warning and left on disk.
                        CommandResponse commandResponse = Serializer.GetSerializer().DeSerialize(fileStream) as CommandResponse;
                        if (commandResponse != null)
                            commandResponseList.Add(commandResponse);
                        else
                        {
                            Logger.GetLogger().Warn("The file {0} does not seem to be a CommandResponse serialized object", filename);
                            Logger.GetLogger().Warn("The file {0} was ignored", filename);
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger().Error(string.Format("Failed to load response file {0} from the disk", filename), ex);
                    }
                }
                // Sorted ascending by Date through CommandResponseComparer.
                commandResponseList.Sort(new CommandResponseComparer());
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Error("Failed to load responses from the disk", ex);
            }
            
            return commandResponseList;
        }

        /// <summary>
        /// A file that is already gone is not an error. If deletion fails, the file is reloaded on
        /// the next SendResponse, and that response is queued and sent again.
        /// </summary>
        private void RemoveFileFromDisk(CommandResponse response)
        {
            string filename = string.Format("{0}{1}{2}", unsentResponsesFolder, Path.DirectorySeparatorChar, response.WebGuid);
            try
            {
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Error(string.Format("Failed to delete response {0} on the disk", response.WebGuid), ex);
            }
        }
        #endregion
    }

    /// <summary>
    /// Comparer for command response
    /// </summary>
    public class CommandResponseComparer : IComparer<CommandResponse>
    {
        /// <summary>
        /// Orders responses by Date, earliest first.
        /// </summary>
        public int Compare(CommandResponse x, CommandResponse y)
        {
            return x.Date.CompareTo(y.Date);
        }
    }
}
