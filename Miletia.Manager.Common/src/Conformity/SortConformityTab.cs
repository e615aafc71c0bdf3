/*
 * Orders TypeOfConformityPropertyTab values ascending by their underlying enum number. It serves
 * the non-generic sorts that take an IComparer, such as Array.Sort.
 */
using System.Collections;
using Miletia.Common.Conformity;

namespace Miletia.Manager.Common.Conformity
{
  public class SortConformityTab : IComparer
  {
    int IComparer.Compare(object a, object b)
    {
      if (a == null || b == null)
        return -1;

      TypeOfConformityPropertyTab first = (TypeOfConformityPropertyTab)a;
      TypeOfConformityPropertyTab second = (TypeOfConformityPropertyTab)b;

      if (first == second)
        return 0;

      if (first > second)
        return 1;

      return -1;
    }
  }
}
