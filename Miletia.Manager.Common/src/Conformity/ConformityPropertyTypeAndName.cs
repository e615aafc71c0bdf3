/*
 * Pairs a conformity comparator value with its display name.
 */
using Miletia.Common.Conformity;

namespace Miletia.Manager.Common.Conformity
{
  public class ConformityPropertyTypeAndName
  {
    public ConformityOperatorType Comparator { get; set; }

    public string Name { get; set; }
  }
}
