using System.Collections.Generic;

namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    /// Class représentant la structure de page qui sera lu de manière séquentiel du premier élément vers le dernier
    /// </summary>
    public class WizardPage
    {
        #region Propriété

        /// <summary>
        /// Titre affiché au niveau du formulaire
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Page suivante de cet élément (A définir seulement sur le premier élément de cet élément)
        /// </summary>
        public IList<WizardPage> NextPages { get; set; }

        /// <summary>
        /// Element à afficher dans la page
        /// </summary>
        public IList<IWizardComponent> PageElements { get; set; }

        /// <summary>
        /// Description de l'élément du formulaire à afficher (Permet d'atteindre la donnée si c'est un élément de type WIzardSelectField (WizardPageElement))
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Valeur du dernier WizardSelectField ou WizardInputField de type autocomplétion pour envoie de la donner à la dernière page de la Wizard
        /// </summary>
        public List<SelectListWizardItem> ShowInputValues { get; set; }

        /// <summary>
        /// Titre du message de la dernière page du Wizard
        /// </summary>
        public string MessageTitle { get; set; }
        #endregion

        /// <summary>
        /// Constructeur moins complet
        /// </summary>
        /// <param name="title">Titre du WizardPage</param>
        public WizardPage(string title)
        {
            ShowInputValues = new List<SelectListWizardItem>();
            PageElements = new List<IWizardComponent>();
            Title = title;
            NextPages = new List<WizardPage>();
        }
    }
}
