namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    ///  Classe représentant une condition lié à un élément de type WizardSelectField ou WizardRadioButton
    /// </summary>
    public class WizardELementCondition
    {
        /// <summary>
        /// Element a afficher 
        /// </summary>
        public IWizardElement Element { get; set; }

        /// <summary>
        ///  Valeur sur laquel le trigger est activé
        /// </summary>
        public string TriggerValue { get; set; }

        /// <summary>
        /// Nom de l'élément après lequel l'élément doit être affiché.
        /// </summary>
        public string AfterElementName { get; set; }

        /// <summary>
        /// Constructeur complet
        /// </summary>
        public WizardELementCondition(IWizardElement element, string triggerValue)
        {
            // AfterElementName is not set here. Callers set it separately when a position is
            // needed.
            Element = element;
            TriggerValue = triggerValue;
        }
    }
}
