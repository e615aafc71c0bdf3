namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    /// Class représentant le message à affiché au niveau de la dernière page du Wizard
    /// </summary>
    public class WizardPageMessage
    {
        /// <summary>
        /// Message à afficher dans la dernière page du Wizard
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Discriminator for the final-page message block.
        /// </summary>
        public readonly string type = "message";
    }
}
