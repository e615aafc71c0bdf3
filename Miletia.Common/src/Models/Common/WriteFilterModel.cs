using System;

namespace Miletia.Common.Models.Common
{
    [Serializable()]
    public class WriteFilterModel : IModelCommand
    {
        /// <summary>
        /// These string markers go into Type. Other values named in the comments are EWF and FBWF.
        /// </summary>
        public const String NONE = "NONE";
        
        public const String NO_WRITE_FILTER_INSTALLED = "NOT_INSTALLED";

        public const String NO_WRITE_FILTER_AVAILABLE = "NOT_AVAILABLE";
        
        /// <summary>
        /// Type starts as NONE and never as null, so callers can compare it to the constants
        /// without a null check.
        /// </summary>
        public WriteFilterModel()
        {
            this.Type = NONE;
        }

        public Int32 MessageNumber { get; set; }

        /// <summary>
        /// Paramètres du message à passer au progressetat
        /// </summary>
        public String[] MessageParams { get; set; }

        /// <summary>
        /// Type d'action à effectuer sur le WriteFilter
        /// </summary>
        public WriteFilterActions Action { get; set; }

        /// <summary>
        /// Vrai si le WF est activé
        /// </summary>
        public Boolean CurrentState { get; set; }

        /// <summary>
        /// Vrai si l'état du WF est celui-ci attendu après le reboot
        /// </summary>
        public Boolean NextState { get; set; }

        /// <summary>
        /// Installed defaults to true. A freshly built or deserialized model without this field
        /// reports a write filter as installed.
        /// </summary>
        private Boolean installed = true;

        /// <summary>
        /// Vrai si le WF est installé
        /// </summary>
        public Boolean Installed
        {
            // Plain accessor over the backing field. The field exists only so the default of true
            // can be set.
            get
            {
                return this.installed;
            }
            set
            {
                this.installed = value;
            }
        }

        /// <summary>
        /// Type de WriteFilter actif, peut prendre comme valeur EWF ou FBWF
        /// </summary>
        public String Type { get; set; }

        /// <summary>
        /// Niveau de priorité du WriteFilter
        /// </summary>
        public Int32 Priority { get; set; }

        /// <summary>
        /// Message à passer au progressetat
        /// </summary>
        public String Message { get; set; }
    }
}
