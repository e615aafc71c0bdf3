/*
 * Groups template property results and splits devices into compliant and non-compliant id lists.
 * The constructor creates both id lists empty, but GroupProperties stays null until it is set.
 */
using System.Collections.Generic;

namespace Miletia.Manager.Common.Conformity
{
  public class JsonConformityTemplatePropertyGroup
  {
    public List<JsonConformityTemplatePropertyResult> GroupProperties { get; set; }

    public List<int> DevicesIdentifierCompliant { get; set; }

    public List<int> DevicesIdentifierNonCompliant { get; set; }

    public int PropertyGroupId { get; set; }

    public JsonConformityTemplatePropertyGroup()
    {
      DevicesIdentifierCompliant = new List<int>();
      DevicesIdentifierNonCompliant = new List<int>();
    }
  }
}
