namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    /// Serialized to the client to describe a whole wizard. Page is the entry point, and the pages
    /// that follow are reached through its NextPages.
    /// </summary>
    public class JsonWizard
    {
        /// <summary>
        /// Titre affiché au niveau de la description du Wizard
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Identifiant pour la création du WebComponent
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Description du Wizard
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Première page du Wizard (optionnel)
        /// </summary>
        public WizardPage Page { get; set; }

        /// <summary>
        /// Message pour la dernière page du Wizard
        /// </summary>
        public WizardPageMessage Message { get; set; }

        /// <summary>
        /// Url du Controlleur permettant de récupérer les données de preview à insérer dans la dernière page du Wizard
        /// </summary>
        public string PreviewBuilderUrl { get; set; }
    }
}
