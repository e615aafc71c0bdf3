using System.Collections.Generic;

namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    /// Class représentant une combo box et les options possible associé, cette class peut aussi contenir des éléments conditionnel en plus d'indiqué une autre page à afficher à la suite,
    ///  suivant la valeur choisi.
    /// </summary>
    public class WizardSelectField : IWizardElement, IWizardComponent
    {
        /// <summary>
        /// Discriminator for the combo box. Options come either from SelectElements or from
        /// SelectValuesUrl.
        /// </summary>
        public readonly string type = "select";

        /// <summary>
        /// Option du WizardSelectField, le format d'écriture serra sous forme d'optgroup ( OptGroup/Element)
        ///  Exemple : Installation/Lancer, Installation/ANnuler
        /// </summary>
        public IList<SelectListWizardItem> SelectElements { get; set; }

        /// <summary>
        /// Label du WizardSelectField
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Nom du WizardSelectField
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// url du controlleur permettant de remplir les valeurs de la balise select
        /// </summary>
        public string SelectValuesUrl { get; set; }

        /// <summary>
        /// Liste de toutes les pages ou le WizardSelectField serra présent ainsi que les conditions de passage d'une page à une autre
        /// </summary>
        public IList<WizardPageConditions> NextPages { get; set; }

        /// <summary>
        /// Permet ou non la sélection multiple
        /// </summary>
        public bool Multiple { get; set; }

        /// <summary>
        /// Le première element vide doit-il afficher une description et le nom de l'element avec sa valeur affiché dans une balise text, si cette valeur vaus : "Localization" alors une récupération par le controlleur seras possible
        /// </summary>
        public string EmptyOptionLocalization { get; set; }

        /// <summary>
        /// Liste des élements suivant lié au premier composant,
        /// Ici il faut un élement avec la condition appliqué coté Wizard(index du composant ,nom du inpu sur lequel appliqué la condition, valeur peut être vide si on utilise "[CATCH_EMPTY]")
        /// </summary>
        public IList<WizardELementCondition> NextElements { get; set; }

        /// <summary>
        /// Element à afficher avant la soumission final du formulaire
        /// </summary>
        public IList<WizardELementCondition> FinalElements { get; set; }

        #region Constructeur

        private WizardSelectField() { }

        /// <summary>
        /// Chargement de la class WizardSelectField
        /// </summary>
        /// <param name="label">Label du WizardSelectField</param>
        /// <param name="name">Nom du champs</param>
        /// <param name="SelectElements">Url permettant de récupérer les options de la combo box</param>
        public WizardSelectField(string label, string name, string SelectElements = null)
        {
            // "this." is needed here because the parameter named SelectElements hides the property
            // of the same name.
            this.SelectElements = new List<SelectListWizardItem>();

            this.Label = label;
            Name = name;
            SelectValuesUrl = SelectElements;
            NextPages = new List<WizardPageConditions>();
            NextElements = new List<WizardELementCondition>();
            FinalElements = new List<WizardELementCondition>();
        }

        #endregion
    }
}
