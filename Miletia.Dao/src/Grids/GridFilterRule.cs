/*
 * One filter condition read from JSON keys "field", "op" and "data": a field name, a comparison
 * operator and a value kept as a string. Each property simply reads and writes its backing field,
 * and the value is not parsed or validated here.
 */
using Newtonsoft.Json;

namespace Miletia.Dao.Grids
{
  [System.SerializableAttribute()]
  public class GridFilterRule
  {

    private string fieldField;

    [Newtonsoft.Json.JsonPropertyAttribute("field")]
    public string Field
    {
      get { return fieldField; }
      set { fieldField = value; }
    }

    private GridFilterRuleOperator opField;

    [Newtonsoft.Json.JsonPropertyAttribute("op")]
    public GridFilterRuleOperator Operator
    {
      get { return opField; }
      set { opField = value; }
    }

    private string dataField;

    [Newtonsoft.Json.JsonPropertyAttribute("data")]
    public string Value
    {
      get { return dataField; }
      set { dataField = value; }
    }
  }
}
