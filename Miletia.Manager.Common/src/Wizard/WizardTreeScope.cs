namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    /// Classe représentant le panneau pour sélectionner les élement de l'AD
    /// </summary>
    public class WizardTreeScope: IWizardComponent
    {
        /// <summary>
        /// Carries only its discriminator, so the client renders the directory tree panel without
        /// any server-supplied options.
        /// </summary>
        public readonly string type = "tree";
    }
}
