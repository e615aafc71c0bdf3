using System.Collections.Generic;

namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    /// Classe représentant un champs de saisie à remplir par l'utlisateur,
    /// lors d'un Wizard il représenterais une réponse libre
    /// </summary>
    public class WizardInputField : IWizardElement, IWizardComponent
    {
        /// <summary>
        /// This is the discriminator the client uses to render a text input. It must stay distinct
        /// from the "select", "radiobutton" and "tree" values.
        /// </summary>
        public readonly string type = "input";

        /// <summary>
        /// Option possible pour le champs de saisie dans ce cas ci ce sera les valeurs de l'autocomplétion constructible côté Wizard ou celle du Controlleur
        /// </summary>
        public IList<SelectListWizardItem> AutoCompleteValues { get; set; }

        /// <summary>
        /// Label du champs de saisie
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Nom du WizardInputField
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Autocomplétion lié à la valeur du WizardInputField (Tout autre élément que le premier aura un conditition dans "NextPages" du Composant sélectionner dans la première page, permettant de configurer de manière dynamique les données d'autocomplétion)
        /// !!!ATTENTION IL FAUT QUE CES ELEMENTS SOIENT STRICTMENT IDENTIQUE!!!
        /// </summary>
        public WizardInputAutocomplete Autocomplete { get; set; }

        /// <summary>
        /// Définit le champs comme etant une date
        /// </summary>
        public bool IsDate { get; set; }

        /// <summary>
        /// Définit le champs comme étant un nombre
        /// </summary>
        public bool IsNumeric { get; set; }

        /// <summary>
        /// Définit l'element comme caché dans la template
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Liste des élements suivant lié au premier composant,
        /// Ici il faut un élement avec la condition appliqué coté Wizard(index du composant ,nom du input sur lequel appliqué la condition, valeur peut être vide si on utilise "[CATCH_EMPTY]")
        /// </summary>
        public IList<WizardPageConditions> NextPages { get; set; }
        
        /// <summary>
        /// Valeur du champs de saisie.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Description à afficher à droite du formulaire en fonction du composent sélectionné.
        /// </summary>
        public WizardDescriptionText Description { get; set; }

        /// <summary>
        /// Element à afficher avant la soummission du formulaire
        /// </summary>
        public IList<WizardELementCondition> FinalElements { get; set; }

        #region Constructeur

        /// <summary>
        /// The private parameterless constructor lets deserializers build the object without the
        /// list initialisation done below. Lists built this way stay null until they are assigned.
        /// </summary>
        private WizardInputField() { }

        /// <summary>
        /// Constructeur principal
        /// </summary>
        /// <param name="label">Label du WizardInputField</param>
        /// <param name="name">Nom de WizardInputField</param>
        public WizardInputField(string label, string name)
        {
            AutoCompleteValues = new List<SelectListWizardItem>();

            Label = label;
            Name = name;
            NextPages = new List<WizardPageConditions>();
            FinalElements = new List<WizardELementCondition>();
        }

        #endregion
    }
}
