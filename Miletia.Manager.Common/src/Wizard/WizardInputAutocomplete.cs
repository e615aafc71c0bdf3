namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    /// Class qui à pour but de spécifier les valeurs pouvant compléter l'autocomplétion du champs
    /// </summary>
    public class WizardInputAutocomplete
    {
        /// <summary>
        /// Nom de la propriétés remonté dans l'autocomplétion
        /// </summary>
        public string AutoCompletePropertyName { get; set; }

        /// <summary>
        /// Url permettant de remonter les informations pour l'autocomplétion
        /// </summary>
        public string AutoCompleteUrl { get; set; }

        /// <summary>
        /// Permet de savoir si on veux afficher toutes les valeur une fois qu'un est trouvé.
        /// Par default à "True" (Implicite dans la classe)
        /// </summary>
        public bool AutoCompleteSearch { get; set; }
    }
}
