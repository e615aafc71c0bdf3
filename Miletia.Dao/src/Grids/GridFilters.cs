/*
 * A group of filter rules joined by a group operator, mapped from JSON keys "groupOp" and "rules".
 * The constructor starts with an empty rule list, but a setter or deserialization can replace it,
 * including with null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Miletia.Dao.Grids
{
  [System.SerializableAttribute()]
  public class GridFilters
  {

    private GridFilterGroupOperator opField;

    private IList<GridFilterRule> rulesField;

    public GridFilters()
    {
      rulesField = new List<GridFilterRule>();
    }

    [Newtonsoft.Json.JsonPropertyAttribute("groupOp")]
    public GridFilterGroupOperator GroupOperator
    {
      get { return opField; }
      set { opField = value; }
    }

    [Newtonsoft.Json.JsonPropertyAttribute("rules")]
    public IList<GridFilterRule> Rules
    {
      get { return rulesField; }
      set { rulesField = value; }
    }
  }
}
