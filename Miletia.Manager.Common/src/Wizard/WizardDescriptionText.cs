namespace Miletia.Manager.Common.Wizard
{
    public class WizardDescriptionText
    {
        /// <summary>
        /// Each component carries a fixed "type" discriminator in its JSON so the client can choose
        /// how to render it. The field is readonly and is serialized as a public field.
        /// </summary>
        public readonly string type = "description";

        /// <summary>
        /// Classes de style à appliquer
        /// </summary>
        public string Classes { get; set; }

        /// <summary>
        /// Titre
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Contenu de la description   
        /// </summary>
        public string Content { get; set; }
    }
}
