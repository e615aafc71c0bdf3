using System;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    [Serializable]
    public class ConditionTriggerPoco : Entity
    {
        #region Public Properties

        /// <summary>
        /// Invert puts a "!" before the operator text in ToString, so a trigger reads as the
        /// negated condition.
        /// </summary>
        public virtual OperatorTrigger Operator { get; set; }

        /// <summary>
        /// Vérifier que le string ne contient pas le caractère '?'
        /// Pour des logs :
        /// - Value_renseigne_valeur_du_trigger
        /// - nbLine=10_renseigne_nombre_ligne_avant_valeur_du_trigger:
        ///                  Nombre de ligne de fichier est supérieur à 10
        /// </summary>
        public virtual string Params { get; set; }

        public virtual string Property { get; set; }

        /// <summary>
        /// Ex:      	
        /// Value:        500
        /// Property:  Disk Information - System Drive (%) - %
        /// </summary>
        public virtual string Value { get; set; }

        public virtual bool Invert { get; set; }

        /// <summary>
        /// Identifies the trigger by value, independent of the database Id.
        /// </summary>
        public virtual Guid Guid { get; set; }

        public virtual bool Removed { get; set; }

        public virtual int ScriptId { get; set; }

        /// <summary>
        /// Le nb de fois où le trigger doit être vrai avant de déclencher
        /// </summary>
        public virtual int NbOfCheckingTrigger { get; set; }

        /// <summary>
        /// La périodicité de vérification du trigger
        /// </summary>
        public virtual int CheckFrequency { get; set; }

        public virtual MonitorRuleFrequencyUnit FrequencyUnit { get; set; }

        public virtual string PluginName { get; set; }

        public virtual string PluginAction { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Example: Property "CPU", Invert true, Value "90", no Params gives "CPU !&lt;op&gt; 90 "
        /// with one trailing space, where &lt;op&gt; is the text from GetStringFromOperator.
        /// </summary>
        public override string ToString()
        {
            return
                $"{Property} {(Invert ? "!" : string.Empty)}{ConditionTrigger.GetStringFromOperator(Operator)} {Value} " +
                $"{(string.IsNullOrEmpty(Params) ? string.Empty : " - params: " + Params)}";
        }

        #endregion Public Methods
    }
}
