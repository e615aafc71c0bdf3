using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Miletia.Adapter.Common.MonitorEngine
{
    /// <summary>
    /// Classe ActionerThread.
    /// </summary>
    public class ActionerThread
    {
        #region Properties

        /// <summary>
        /// Gets or sets the monitor rule.
        /// </summary>
        /// <value>The monitor rule.</value>
        public MonitorRule MonitorRule { get; set; }

        /// <summary>
        /// Gets or sets the condition triggers success.
        /// </summary>
        /// <value>The condition triggers success.</value>
        public List<Guid> ConditionTriggersSuccess { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionerThread"/> class.
        /// </summary>
        /// <param name="monitorRule">The monitor rule.</param>
        public ActionerThread(MonitorRule monitorRule)
        {
            this.MonitorRule = monitorRule;
            ConditionTriggersSuccess = new List<Guid>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Evaluates this instance.
        /// </summary>
        /// <returns>True if the evaluation is OK.</returns>
        public virtual bool Evaluate()
        {
            // The success list is rebuilt on each evaluation, so it only reflects the latest run.
            this.ConditionTriggersSuccess.Clear();

            bool result = false;

            Logger.GetLogger(this).Debug("### BEGIN - Evaluate Monitoring conditions ###");
            var nbGoodCondition = 0;

            // For each condition trigger of the monitortRule of this thread
            foreach (var conditionTrigger in this.MonitorRule.ConditionTriggers)
            {
                Logger.GetLogger(this).Debug("Evaluate condition trigger : {0}", conditionTrigger.PropertyTrigger);
                var cptGoodCondition = 0;
                var previousNbGoodCondition = nbGoodCondition;

                // Get result of the condition trigger
                var res = MonitorEngine.GetAlertResult(conditionTrigger.Guid);

                if (res != null)
                {
                    Logger.GetLogger(this).Debug("Trigger result contains {0} data", conditionTrigger.PropertyTrigger);

                    // For sys.log.event, any non-empty result counts as a match, and no value
                    // comparison is made.
                    if (conditionTrigger.PropertyTrigger != "sys.log.event")
                    {
                        var values = res.Result as List<ResultValue>;
                        if (values != null)
                        {
                            foreach (ResultValue value in values)
                            {
                                var memoryValue = value.Value as MonitorRamModel;
                                // RAM and CPU models are rewritten in place as a percent string,
                                // for example "42%", so the unit parser can compare them with a
                                // value such as "80%".
                                if (memoryValue != null) value.Value = string.Format("{0}%", memoryValue.UsedMemory);
                                else
                                {
                                    var cpuValue = value.Value as MonitorCpuModel;
                                    if (cpuValue != null) value.Value = string.Format("{0}%", cpuValue.UsedCpu);
                                }
                                Logger.GetLogger(this).Debug("Trigger result : {0} - Expected value : {1}", value.Value, conditionTrigger.ValueTrigger);
                                if (value.Value != null)
                                    cptGoodCondition += CptGoodCondition(value.Value, conditionTrigger.ValueTrigger, conditionTrigger, 0);
                            }

                            // A condition passes only if at least NbOfCheckingTrigger of its
                            // stored values match; for example, 2 of 3 samples above the threshold
                            // passes when the setting is 2.
                            if (cptGoodCondition >= conditionTrigger.NbOfCheckingTrigger)
                            {
                                nbGoodCondition++;
                                this.ConditionTriggersSuccess.Add(conditionTrigger.Guid);
                            }
                        }
                        else
                        {
                            Logger.GetLogger(this).Debug("Trigger result : {0} - Expected value : {1}", res.Result, conditionTrigger.ValueTrigger);
                            // Here the whole alert result object is compared through its ToString,
                            // using a fresh per-call count as the baseline.
                            nbGoodCondition += CptGoodCondition(res, conditionTrigger.ValueTrigger, conditionTrigger, 0);

                            if (previousNbGoodCondition < nbGoodCondition)
                            {
                                this.ConditionTriggersSuccess.Add(conditionTrigger.Guid);
                            }
                        }
                    }
                    else
                    {
                        var values = res.Result as List<ResultValue>;

                        if (values != null && values.Count > 0)
                        {
                            nbGoodCondition++;
                            this.ConditionTriggersSuccess.Add(conditionTrigger.Guid);
                        }
                    }
                }
                else
                {
                    Logger.GetLogger(this).Error("Trigger result doesn't contain {0} data", conditionTrigger.PropertyTrigger);
                }
            }

            // OR needs one passing condition; AND needs every condition, so a rule with no
            // conditions passes under AND and fails under OR.
            if ((MonitorRule.EvaluateOr && nbGoodCondition > 0) || (!MonitorRule.EvaluateOr && nbGoodCondition == MonitorRule.ConditionTriggers.Count))
            {
                result = true;
            }

            Logger.GetLogger(this).Debug("### END - Evaluate Monitoring conditions ###");

            return result;
        }

        /// <summary>
        /// Cpt the good condition.
        /// </summary>
        /// <param name="triggerResult">The trigger result.</param>
        /// <param name="valueTrigger">The value trigger.</param>
        /// <param name="conditionTrigger">The condition trigger.</param>
        /// <param name="previousCptGoodCondition">The previous cpt good condition.</param>
        /// <returns>The number of condition goods.</returns>
        private int CptGoodCondition(object triggerResult, object valueTrigger, ConditionTrigger conditionTrigger, int previousCptGoodCondition)
        {
            // A null expected value becomes an empty string, so CONTAINS then always matches.
            if (valueTrigger == null) valueTrigger = string.Empty;

            int cptGoodCondition = 0;
            
            // Sanitize removes all whitespace and lowercases, so "10 MB" and "10mb" compare as
            // equal strings.
            string triggerStr = triggerResult?.ToString() ?? string.Empty;
            string expectedStr = valueTrigger.ToString();

            string Sanitize(string s) => Regex.Replace(s, @"\s+", "", RegexOptions.None, TimeSpan.FromMilliseconds(100)).ToLowerInvariant();

            double valueDouble;
            string unit;

            double valueCurrentDouble;
            string unitCurrent;
            
            //Extract the numeric and alpha portion of a string, unit case sensitivity
            ExtractValueAndUnit(triggerStr, out valueDouble, out unit);
            ExtractValueAndUnit(expectedStr, out valueCurrentDouble, out unitCurrent);

            // Both sides hold a numeric portion when the extracted unit differs from the trimmed string
            var numericComparable = triggerStr.Trim() != unit && expectedStr.Trim() != unitCurrent;

            //Convert values with different units to the same base unit
            if (numericComparable)
            {
                var convertedValue = valueDouble;
                var convertedCurrentValue = valueCurrentDouble;

                ConvertToGoodUnit(valueDouble, unit, out convertedValue);
                ConvertToGoodUnit(valueCurrentDouble, unitCurrent, out convertedCurrentValue);

                valueDouble = convertedValue;
                valueCurrentDouble = convertedCurrentValue;
            }

            // Equal, Different, Like and NotLike are handled here; the ordering operators
            // below apply only when both sides are numeric.
            switch (conditionTrigger.OperatorTrigger)
            {
                case OperatorTrigger.Like:
                    if (Sanitize(triggerStr).Contains(Sanitize(expectedStr))) cptGoodCondition++;
                    break;
                case OperatorTrigger.NotLike:
                    if (!Sanitize(triggerStr).Contains(Sanitize(expectedStr))) cptGoodCondition++;
                    break;
                case OperatorTrigger.Equal:
                    //Numeric values are compared in the same base unit, otherwise the sanitized strings are compared
                    if (numericComparable && valueDouble.Equals(valueCurrentDouble))
                    {
                        cptGoodCondition++;
                    }
                    else if (Sanitize(triggerStr) == Sanitize(expectedStr))
                    {
                        cptGoodCondition++;
                    }

                    break;
               
                case OperatorTrigger.Different:
                    //Many information from user could be hard to sanitize because of an unkonwn structure, only [string to string] AND [numeric with same base unit or without unit] will be evaluate
                    if (numericComparable)
                    {
                        if (!valueDouble.Equals(valueCurrentDouble)) cptGoodCondition++;
                    }
                    else if (Sanitize(triggerStr) != Sanitize(expectedStr))
                    {
                        cptGoodCondition++;
                    }

                    break;
            }
            
            // If either side is not numeric, ordering operators never match unless inversion turns
            // the miss into a match.
            if (numericComparable)
            {
                switch (conditionTrigger.OperatorTrigger)
                {
                    case OperatorTrigger.Greater:
                        if (valueDouble > valueCurrentDouble) cptGoodCondition++;
                        break;
                    case OperatorTrigger.GreaterEqual:
                        if (valueDouble >= valueCurrentDouble) cptGoodCondition++;
                        break;
                    case OperatorTrigger.Less:
                        if (valueDouble < valueCurrentDouble) cptGoodCondition++;
                        break;
                    case OperatorTrigger.LessEqual:
                        if (valueDouble <= valueCurrentDouble) cptGoodCondition++;
                        break;
                }
            }

            // If the condition is "invert", we have to invert the cpt (if the previous incrementation of cpt has successfully done,
            // we decremente the nb of "success" condition else we increment
            if (conditionTrigger.InvertTrigger && cptGoodCondition == previousCptGoodCondition)
            {
                cptGoodCondition++;
            }
            else if (conditionTrigger.InvertTrigger && cptGoodCondition > previousCptGoodCondition)
            {
                cptGoodCondition--;
            }

            return cptGoodCondition;
        }

        /// <summary>
        /// Converts to good unit.
        /// </summary>
        /// <param name="valueToConvert">The value to convert.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="valueConverted">The value converted.</param>
        private void ConvertToGoodUnit(double valueToConvert, string unit, out double valueConverted)
        {
            valueConverted = valueToConvert;
            if (!string.IsNullOrEmpty(unit))
            {
                // Units are binary multiples of 1024, and the French o forms mean the same as b;
                // unknown units such as "%" leave the value unchanged.
                switch (unit.ToLower())
                {
                    case "go":
                    case "gb":
                    case "g":
                        {
                            valueConverted = valueToConvert * 1024 * 1024 * 1024;
                            break;
                        }
                    case "mo":
                    case "mb":
                    case "m":
                        {
                            valueConverted = valueToConvert * 1024 * 1024;
                            break;
                        }
                    case "ko":
                    case "kb":
                    case "k":
                        {
                            valueConverted = valueToConvert * 1024;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Extract the numeric and alpha portion of a string on the left side
        /// </summary>
        /// <param name="initialValue">Initial string to extract information</param>
        /// <param name="value">Left side numeric value</param>
        /// <param name="unit">Right side value string</param>
        private void ExtractValueAndUnit(string initialValue, out double value, out string unit)
        {
            value = 0;
            unit = String.Empty;

            if (string.IsNullOrWhiteSpace(initialValue))
            {
                unit = string.Empty; 
                return; 
            }

            // Extract the numeric and alpha portion of a string on the left side
            var match = Regex.Match(
                initialValue,
                @"^\s*(\d+(?:[.,]\d+)?)(?=\s*[^0-9.,]|$)",
                RegexOptions.None,
                TimeSpan.FromMilliseconds(100) // watchdog anti-ReDoS
            );

            if (match.Success)
            {
                double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
                unit = initialValue.Substring(match.Length).TrimStart();
            }
            else
            {
                // With no leading number the whole string is the unit, and the caller's numeric
                // check depends on that.
                unit = initialValue; // fallback
            }

            // Right value trim
            unit = unit.Trim();
        }

        /// <summary>
        /// Checks the expiry date of rule.
        /// </summary>
        /// <returns>True if date expiry is superior that time now.</returns>
        public bool CheckExpiryDateOfRule()
        {
            // The stored time is read as UTC whatever Kind it had; MinValue means the rule never
            // expires.
            var expirationTime = DateTime.SpecifyKind(this.MonitorRule.ExpirationTime, DateTimeKind.Utc);
            return expirationTime != DateTime.MinValue && expirationTime < DateTime.UtcNow;
        }

        #endregion
    }
}
