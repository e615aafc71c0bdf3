using System;
using System.Xml.Serialization;
using Miletia.Common.Utils;

namespace Miletia.Common.Monitoring.Triggers
{
    [Serializable]
    public class ConditionTrigger
    {
        /// <summary>
        /// The resolved trigger is runtime-only and excluded from binary and XML serialization, so
        /// it is null after deserialization.
        /// </summary>
        [NonSerialized, XmlIgnore]
        private MonitorTrigger trigger;

        public Guid Guid { get; set; }
        /// <summary>
        /// From the property the condition will be applied
        /// </summary>
        public string PropertyTrigger { get; set; }
        public OperatorTrigger OperatorTrigger { get; set; }
        /// <summary>
        /// Unit of the value tested
        /// </summary>
        public string UnitTrigger { get; set; }
        /// <summary>
        /// Value to test from trigger
        /// </summary>
        public Object ValueTrigger { get; set; }

        [XmlIgnore]
        public MonitorTrigger Trigger
        {
            get { return trigger; }
            set { trigger = value; }
        }

        /// <summary>
        /// This trigger will be updated with this params during condition evaluation step
        /// Mainly used for device triggers
        /// </summary>
        public string ParamsTrigger { get; set; }

        /// <summary>
        /// Normally used in case of trigger returns a boolean and you want to test the opposite
        /// </summary>
        public bool InvertTrigger { get; set; }

        public int ScriptIdTrigger { get; set; }

        public string ScriptNameTrigger { get; set; }
        
        public string ScriptGuidTrigger { get; set; }

        public int CheckFrequency { get; set; }

        public MonitorRuleFrequencyUnit FrequencyUnit { get; set; }

        public int NbOfCheckingTrigger { get; set; }

        public string PluginName { get; set; }

        public string PluginAction { get; set; }

        public ConditionTrigger() { }
        
        /// <summary>
        /// Accepts a symbol or its digit code, "0" to "7"; any other text, including null, yields
        /// Equal.
        /// </summary>
        public static OperatorTrigger GetOperatorCorrespondant(String triggerOperator)
        {
            var operatorTrigger = OperatorTrigger.Equal;

            switch(triggerOperator)
            {
                case "0":
                case "=":
                    operatorTrigger = OperatorTrigger.Equal;
                    break;
                case "1":
                case "<":
                    operatorTrigger = OperatorTrigger.Less;
                    break;
                case "<=":
                case "2":
                    operatorTrigger = OperatorTrigger.LessEqual;
                    break;
                case "3":
                case ">":
                    operatorTrigger = OperatorTrigger.Greater;
                    break;
                case ">=":
                case "4":
                    operatorTrigger = OperatorTrigger.GreaterEqual;
                    break;
                case "!=":
                case "5":
                    operatorTrigger = OperatorTrigger.Different;
                    break;
                case "like":
                case "6":
                    operatorTrigger = OperatorTrigger.Like;
                    break;
                case "notLike":
                case "7":
                    operatorTrigger = OperatorTrigger.NotLike;
                    break;
            }

            return operatorTrigger;
        }

        /// <summary>
        /// Inverse of the symbolic forms above; an unlisted value returns null.
        /// </summary>
        public static string GetStringFromOperator(OperatorTrigger triggerOperator)
        {
            string retVal = null;

            switch(triggerOperator)
            {
                case OperatorTrigger.Equal:
                    retVal = "=";
                    break;
                case OperatorTrigger.Greater:
                    retVal = ">";
                    break;
                case OperatorTrigger.Less:
                    retVal = "<";
                    break;
                case OperatorTrigger.LessEqual :
                    retVal = "<=";
                    break;
                case OperatorTrigger.GreaterEqual :
                    retVal = ">=";
                    break;
                case OperatorTrigger.Like :
                    retVal = "like";
                    break;
                case OperatorTrigger.NotLike :
                    retVal = "notLike";
                    break;
                case OperatorTrigger.Different :
                    retVal = "!=";
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Returns the localized operator name, or null for an unlisted value.
        /// </summary>
        public static string GetTranslationFromOperator(OperatorTrigger triggerOperator)
        {
            String retVal = null;

            switch (triggerOperator)
            {
                case OperatorTrigger.Equal:
                    retVal=Localization.Instance["Common_Equal"];
                    break;
                case OperatorTrigger.Greater:
                    retVal=Localization.Instance["Common_Greater"];
                    break;
                case OperatorTrigger.Less:
                    retVal=Localization.Instance["Common_Less"];
                    break;
                case OperatorTrigger.LessEqual:
                    retVal=Localization.Instance["Common_LessEqual"];
                    break;
                case OperatorTrigger.GreaterEqual:
                    retVal=Localization.Instance["Common_GreaterEqual"];
                    break;
                case OperatorTrigger.Like:
                    retVal=Localization.Instance["Common_Like"];
                    break;
                case OperatorTrigger.Different:
                    retVal=Localization.Instance["Common_Different"];
                    break;
                case OperatorTrigger.NotLike :
                    retVal=Localization.Instance["Common_NotLike"];
                    break;
            }

            return retVal;
        }
    }
}
