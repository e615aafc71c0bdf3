/*
 * Folds each incoming monitoring alert into a running JSON summary kept on an incident record.
 * AddAlertToIncident checks the alert and rebuilds the summary from the incident's AlertSummary
 * string, or starts a new one. It then updates one entry per condition trigger: triggers present
 * in the alert record their value or "True", and triggers absent from it record "False" or
 * "Removed". Every entry gets the alert date appended. The model is written back to the incident
 * only after all updates succeed, and any exception is logged and reported as false.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Manager.Monitoring
{
    public class MonitoringIncidentEngine
    {
        /// <summary>
        /// Used only to look up a condition trigger that is missing from an alert.
        /// </summary>
        private readonly IDaoContext _daoContext;

        #region Properties




        /// <summary>
        /// Used only for writing; Json.NET's MicrosoftDateFormat writes dates as
        /// \/Date(milliseconds)\/ strings, while reading uses JsonConvert defaults.
        /// </summary>
        private JsonSerializerSettings serializersettings { get; set; }



        #endregion

        #region Constructors

        public MonitoringIncidentEngine(IDaoContext daoContext)
        {
            this._daoContext = daoContext;
            this.serializersettings = new JsonSerializerSettings() { DateFormatHandling = DateFormatHandling.MicrosoftDateFormat };
        }

        #endregion

        #region AddAlertToIncident
        /// <summary>
        /// Changes deviceFailurePoco in place and saves nothing itself. Returns true once
        /// AlertSummary holds the updated JSON, and false when anything throws, including the
        /// format checks below.
        /// </summary>
        public bool AddAlertToIncident(IncidentManagementPoco deviceFailurePoco, MonitoringAlertPoco alertPoco)
        {
            try
            {
                // Every append uses this one value, so all entries touched by this alert share a
                // timestamp, and the absent-trigger filter below compares against it.
                DateTime AlertPocoDateAlert = alertPoco.DateAlert;

                // Order matters: later messages read MonitoringRule.Id and then Agent.Id, so those
                // are checked first.
                if (alertPoco.MonitoringRule == null)
                    throw new MonitoringAlertFormatException("There is no monitoring rule in the upcoming alert !");

                if (alertPoco.Agent == null)
                    throw new MonitoringAlertFormatException($"There is no agent in the upcoming alert ! monitoring rule id : {alertPoco.MonitoringRule.Id}");

                if (alertPoco.AlertResults == null || alertPoco.AlertResults.Count == 0)
                    throw new MonitoringAlertFormatException($"There is no alert results in the upcoming alert ! monitoring rule id : {alertPoco.MonitoringRule.Id} - agent id : {alertPoco.Agent.Id}");

                //hydrater à partir du string alert summary
                AlertSummaryModel alertSummaryModel = GetAlertSummaryModelFromIncidentManagementPoco(deviceFailurePoco, AlertPocoDateAlert);

                //boucle sur les resultats d'alerte
                foreach (MonitoringAlertResultPoco result in alertPoco.AlertResults)
                {
                    //recupère le summaryTriggerConditionV2 equivalent si non trouvé : null
                    AlertSummaryConditionTrigger summaryTrigger = alertSummaryModel.ConditionTriggers.FirstOrDefault(x => x.ConditionTriggerId == result.ConditionTrigger.Id);
                    // Must be read before the update, which replaces a null with a freshly created
                    // entry.
                    bool isNewSummaryTrigger = summaryTrigger == null;

                    //mettre a jour le summaryTrigger
                    summaryTrigger = UpdateConditionTriggerSummary(summaryTrigger, result, AlertPocoDateAlert);

                    // Existing entries were already changed through their reference, so only new
                    // ones need appending.
                    if (isNewSummaryTrigger && summaryTrigger != null)
                    {
                        alertSummaryModel.ConditionTriggers.Add(summaryTrigger);
                    }
                }

                //chercher les summaryCondition non present dans les resultats d alerte
                foreach (AlertSummaryConditionTrigger summaryTrigger in alertSummaryModel.ConditionTriggers.FindAll(x => x.StartDate.Last() != alertPoco.DateAlert))
                {
                    //pour ces summarycondition mettre a jour le summaryTriggerConditionV2 avec "False" ou "Removed"
                    UpdateConditionNotTriggeredSummary(summaryTrigger, AlertPocoDateAlert);
                }

                // Assigned last, so a failure anywhere above leaves the stored summary as it was.
                deviceFailurePoco.AlertSummary = JsonConvert.SerializeObject(alertSummaryModel, this.serializersettings);

                return true;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error while processing new monitoring alert !", ex);
                return false;
            }
        }
        #endregion

        #region Private Methods      

        #region UpdateConditionNotTriggeredSummary
        /// <summary>
        /// Called for entries whose last StartDate is not this alert's date, meaning entries that
        /// got no result now; entries just updated already end with that date. Example: entry 7
        /// with StartDate [T1], alert at T2 without trigger 7: Results gains "False" ("Removed" if
        /// the DAO returns nothing or a Removed trigger), StartDate becomes [T1, T2],
        /// NbAlertsTriggered is unchanged.
        /// </summary>
        private void UpdateConditionNotTriggeredSummary(AlertSummaryConditionTrigger summaryTriggerNotTriggered, DateTime dateAlert)
        {
            //detect if removed
            string result = "False";
            ConditionTriggerPoco conditionTrigger = _daoContext.Create<DaoConditionTrigger>().Get(summaryTriggerNotTriggered.ConditionTriggerId);

            if (conditionTrigger == null || conditionTrigger.Removed)
            {
                result = "Removed";
            }

            // Both defined data types append; only a value outside the enum skips this, leaving
            // Results shorter than StartDate.
            switch (summaryTriggerNotTriggered.DataType) //false + not triggered
            {
                case AlertSummaryDataType.line:
                case AlertSummaryDataType.lineTruefalse:
                    summaryTriggerNotTriggered.Results.Add(result);
                    break;
                default:
                    break;
            }



            summaryTriggerNotTriggered.StartDate.Add(dateAlert);
        }
        #endregion

        #region UpdateConditionTriggerSummary
        /// <summary>
        /// Adds one alert result to an entry, creating the entry when summaryTrigger is null, and
        /// always returns a non-null entry. Example: a new "greater" trigger whose last value is 42
        /// gives DataType line, Results ["42"], StartDate [date], NbAlertsTriggered 1.
        /// </summary>
        private AlertSummaryConditionTrigger UpdateConditionTriggerSummary(AlertSummaryConditionTrigger summaryTrigger, MonitoringAlertResultPoco result, DateTime alertPocoDateAlert)
        {
            string extractResultFromAlertResult = ExtractResultFromAlertResult(result);

            if (summaryTrigger == null)
            {
                summaryTrigger = new AlertSummaryConditionTrigger();
                summaryTrigger.ConditionTriggerId = result.ConditionTrigger.Id;

                // The type is chosen only when the entry is created; later alerts reuse the stored
                // DataType. Operators not listed leave it at the enum default, line (0).
                switch (result.ConditionTrigger.Operator)
                {
                    case Miletia.Common.Monitoring.Triggers.OperatorTrigger.equals:
                    case Miletia.Common.Monitoring.Triggers.OperatorTrigger.isDefined:
                    case Miletia.Common.Monitoring.Triggers.OperatorTrigger.isFalse:
                    case Miletia.Common.Monitoring.Triggers.OperatorTrigger.isTrue:
                        summaryTrigger.DataType = AlertSummaryDataType.lineTruefalse;
                        break;
                    case Miletia.Common.Monitoring.Triggers.OperatorTrigger.greater:
                    case Miletia.Common.Monitoring.Triggers.OperatorTrigger.lesser:
                    case Miletia.Common.Monitoring.Triggers.OperatorTrigger.contains:
                    case Miletia.Common.Monitoring.Triggers.OperatorTrigger.regex:
                        summaryTrigger.DataType = AlertSummaryDataType.line;
                        break;
                    default:
                        break;
                }
            }

            //calculer le result
            switch (summaryTrigger.DataType)
            {
                case AlertSummaryDataType.line:
                    summaryTrigger.Results.Add(extractResultFromAlertResult);
                    break;
                case AlertSummaryDataType.lineTruefalse:
                    // These entries record only that the condition fired, not the value.
                    summaryTrigger.Results.Add("True");
                    break;
                default:
                    break;
            }

            summaryTrigger.StartDate.Add(alertPocoDateAlert);
            // Counts only alerts in which this trigger fired; not-triggered updates leave it
            // alone.
            summaryTrigger.NbAlertsTriggered += 1;

            return summaryTrigger;
        }

        #endregion

        #region GetAlertSummaryModelFromIncidentManagementPoco
        /// <summary>
        /// A null or empty string starts a model with FirstDate set to this alert's date and
        /// NbAlerts 1. Otherwise the stored JSON is deserialized.
        /// </summary>
        private AlertSummaryModel GetAlertSummaryModelFromIncidentManagementPoco(IncidentManagementPoco deviceFailurePoco, DateTime dateAlert)
        {
            AlertSummaryModel alertSummaryModel;

            //recupère l'alertsummary en string
            string alertSummaryString = deviceFailurePoco.AlertSummary;

            //si null
            if (string.IsNullOrEmpty(alertSummaryString))
            {
                //hydrater le model in time
                alertSummaryModel = new AlertSummaryModel()
                {
                    FirstDate = dateAlert,
                    NbAlerts = 1,
                    ConditionTriggers = new List<AlertSummaryConditionTrigger>()
                };
            }
            else //si non null
            {
                //hydrater le model depuis la string
                alertSummaryModel = JsonConvert.DeserializeObject<AlertSummaryModel>(alertSummaryString);
                // NbAlerts counts every alert added to the incident, whether or not a given
                // trigger fired; FirstDate keeps its stored value.
                alertSummaryModel.NbAlerts += 1;
            }

            return alertSummaryModel;
        }
        #endregion

        #region ExtractResultFromAlertResult
        //forme mon model string a partir du result dans alert result : si liste : garde la derniere valeur
        private string ExtractResultFromAlertResult(MonitoringAlertResultPoco AlertResultPoco)
        {
            // Stays empty unless Result is a List<ResultValue> with at least one item.
            string result = string.Empty;

            if (AlertResultPoco.Result.Result is List<Miletia.Common.Monitoring.ResultValue> resultValueAlert)
            {
                foreach (Miletia.Common.Monitoring.ResultValue resultalert in resultValueAlert)
                {
                    // Overwritten on each pass, so the last value wins: values [3, 7, 12] give
                    // "12".
                    result = resultalert.Value.ToString();
                }
            }

            return result;
        }
        #endregion

        #region class
        /// <summary>
        /// Shape of the JSON held in AlertSummary; property names are the JSON keys, so renaming
        /// one stops stored summaries from filling it.
        /// </summary>
        public class AlertSummaryModel
        {
            //datetime first alert
            public DateTime FirstDate { get; set; }

            //dateTime last alert
            public DateTime LastDate { get; set; }

            //nbAlerts
            public int NbAlerts { get; set; }

            //liste des summarytrigger
            public List<AlertSummaryConditionTrigger> ConditionTriggers { get; set; }
        }
        /// <summary>
        /// One entry per condition trigger id, holding one StartDate per alert since the entry was
        /// created, with Results aligned to it for both defined data types.
        /// </summary>
        public class AlertSummaryConditionTrigger
        {
            //condition trigger id
            public int ConditionTriggerId { get; set; }

            //nb alerts triggered
            public int NbAlertsTriggered { get; set; }

            //dataType
            public AlertSummaryDataType DataType { get; set; }

            //liste des date start
            public List<DateTime> StartDate { get; set; }

            //liste des results -> string à ajouter dans le result list
            public List<string> Results { get; set; }
            /// <summary>
            /// Lists are created here so a new entry can be appended to at once.
            /// </summary>
            public AlertSummaryConditionTrigger()
            {
                this.StartDate = new List<DateTime>();
                this.Results = new List<string>();
            }
        }
        /// <summary>
        /// Written to JSON as its number by default, so changing these values changes how stored
        /// summaries read.
        /// </summary>
        public enum AlertSummaryDataType
        {
            /// <summary>
            /// Results hold the last extracted value, or "False"/"Removed" when not triggered.
            /// </summary>
            line = 0,
            /// <summary>
            /// Results hold only "True", "False" or "Removed".
            /// </summary>
            lineTruefalse = 1,
        }
        #endregion

        #endregion
    }
}
