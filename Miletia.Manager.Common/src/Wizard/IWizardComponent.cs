namespace Miletia.Manager.Common.Wizard
{
    /// <summary>
    /// An element placed on a wizard page.
    /// </summary>
    public interface IWizardComponent
    {
    }
}
