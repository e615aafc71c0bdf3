/*
 * Declares a wizard component that also lists its conditional next pages and final elements.
 */
using System.Collections.Generic;

namespace Miletia.Manager.Common.Wizard
{
  public interface IWizardElement : IWizardComponent
  {
    #region Transitions
    IList<WizardPageConditions> NextPages { get; set; }

    IList<WizardELementCondition> FinalElements { get; set; }
    #endregion
  }
}
