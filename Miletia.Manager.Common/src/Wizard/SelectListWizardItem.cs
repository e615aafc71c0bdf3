namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    /// Classe représentant une option au niveau d'un composant WizardSelectField
    /// </summary>
    public class SelectListWizardItem
    {
        /// <summary>
        /// Permet de spécifier si l'optio est lié à de la localisation ou non
        /// </summary>
        public bool Localization { get; set; }

        /// <summary>
        /// permet de selectionner directement une option dans la WizardSelectField
        /// </summary>
        public bool Selected { get; set; }

        /// <summary>
        /// la valeur de l'option
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// valeur de l'option
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Spécifié une description de l'option (Non stocké)
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// OptGroup de l'élément
        /// Permet de lié cet élément à OptGroup particulier
        /// Contient l'élement principal
        /// </summary>
        public SelectListWizardItem OptGroup { get; set; }

        /// <summary>
        /// Group niveau
        /// Si l'élément sert a bâtir un optgroup
        /// Par défaut 0
        /// </summary>
        public int? GroupLevel { get; set; }
    }
}
