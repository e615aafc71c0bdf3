/*
 * Pairs a conformity unit type with its display name.
 */
using Miletia.Common.Conformity;

namespace Miletia.Manager.Common.Conformity
{
  public class ConformityUnitTypeAndName
  {
    public ConformityUnitType Type { get; set; }
    public string Name { get; set; }
  }
}
