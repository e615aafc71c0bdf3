using System.Collections.Generic;

namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    /// Classe représentant un bouton de sélection entre plusieurs options, les élements de ce formulaire peuvent en encore être conditionnel a d'autres éléments
    /// </summary>
    public class WizardRadioButton : IWizardElement, IWizardComponent
    {
        /// <summary>
        /// Discriminator for the radio group. Label must be set, because the existing parameter
        /// comment says options are grouped by a number appended after it.
        /// </summary>
        public readonly string type = "radiobutton";

        /// <summary>
        /// Liste des élements de choix possible pour les boutons radioss
        /// </summary>
        public IList<SelectListWizardItem> SelectElements { get; set; }

        /// <summary>
        /// Label du WizardRadioButton (il faut en mettre un sinon les options seront mélagés a d'autres composants)
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Nom du WizardRadioButton
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Liste des pages suivantes (Uniquement la page suivante change avec ce type de composant a ne pas utilisée avec des WizardSelectField)
        /// Note : En fait ça permet d'en utilisée quand on veux conditionée d'autre éléments dans d'autres pages, cependant ça se place bien sur le dernier élément de la première page
        /// </summary>
        public IList<WizardPageConditions> NextPages { get; set; }

        /// <summary>
        /// Liste des élements suivant lié au premier composant ou a d'autre WizardSelectField dans d'autres pages,
        /// Ici il faut un élement avec la condition appliqué coté Wizard(index du composant ,nom du input sur lequel appliqué la condition, valeur peut être vide si on utilise "[CATCH_EMPTY]")
        /// </summary>
        public IList<WizardELementCondition> NextElements { get; set; }

        /// <summary>
        /// Element à afficher avant la soummission du formulaire
        /// </summary>
        public IList<WizardELementCondition> FinalElements { get; set; }

        #region Constructeur

        /// <summary>
        /// Reserved for deserialization. Lists stay null when an instance is built this way.
        /// </summary>
        private WizardRadioButton() { }

        /// <summary>
        /// Chargement de la classe WizardRadioButton
        /// </summary>
        /// <param name="label">Obligatoire car incrémente un chiffre derrière le nom pour connaître les options appartenant a cette composant</param>
        /// <param name="name">Nom du champs</param>
        public WizardRadioButton(string label, string name)
        {
            // All three condition lists start empty, so a radio group without branching serializes
            // as empty arrays.
            SelectElements = new List<SelectListWizardItem>();

            Label = label;
            Name = name;
            NextPages = new List<WizardPageConditions>();
            NextElements = new List<WizardELementCondition>();
            FinalElements = new List<WizardELementCondition>();
        }

        #endregion
    }
}
