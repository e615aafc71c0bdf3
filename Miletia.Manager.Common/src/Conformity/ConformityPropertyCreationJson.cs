/*
 * Describes one property offered when creating a conformity: its name and types, the comparators
 * and units it allows, and whether it holds an identifier value.
 */
using System.Collections.Generic;
using Miletia.Common.Conformity;
using Miletia.Manager.Common.Conformity;

namespace Miletia.Manager.Common.Conformity
{
  public class ConformityPropertyCreationJson
  {
    public List<ConformityPropertyTypeAndName> Comparators { get; set; }
    public string Type { get; set; }
    public ConformityPropertyType PropertyType { get; set; }
    public string Name { get; set; }
    public List<ConformityUnitTypeAndName> UnitTypes { get; set; }
    public bool IsIdentifiantValue { get; set; }
  }
}
