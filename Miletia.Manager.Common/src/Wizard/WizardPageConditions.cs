namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    /// Class regroupant les conditions de passage à une page
    /// le nom de la page, une valeur déclencheuse et une description associée
    /// </summary>
    public class WizardPageConditions
    {
        /// <summary>
        /// Page à afficher à la condition de la valeur
        /// </summary>
        public WizardPage Page { get; set; }

        /// <summary>
        /// Valeur devant être atteinte pour affiché la page
        /// </summary>
        public string TriggerValue { get; set; }

        /// <summary>
        /// Descripton de la page suivante à afficher
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Constructeur complet
        /// </summary>
        /// <param name="page">Page suivante</param>
        /// <param name="value">Valeur déclencheuse</param>
        /// <param name="description">Description de la page suivante</param>
        public WizardPageConditions(WizardPage page, string value, string description = null)
        {
            // description defaults to null, which leaves the next page without a description.
            Page = page;
            TriggerValue = value;
            Description = description;
        }
    }
}
