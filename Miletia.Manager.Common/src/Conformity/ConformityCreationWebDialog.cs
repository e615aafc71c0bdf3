/*
 * Holds the data of a conformity creation dialog: its name, the properties offered for creation,
 * two radio-button settings and the tab type of the dialog.
 */
using System.Collections.Generic;
using Miletia.Common.Conformity;
using Miletia.Manager.Common.Conformity;

namespace Miletia.Manager.Common.Conformity
{
  public class ConformityCreationWebDialog
  {
    public List<ConformityPropertyCreationJson> Properties { get; set; }

    public string Name { get; set; }
    
    public bool RadioButtonDegraded { get; set; }

    public string RadioButtonLocalization { get; set; }

    public TypeOfConformityPropertyTab DialogType { get; set; }
  }
}
