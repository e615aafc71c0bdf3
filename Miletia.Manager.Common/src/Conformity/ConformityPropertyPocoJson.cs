using Miletia.Common.Conformity;

namespace Miletia.Manager.Common.Conformity
{
  /// <summary>
  /// Object used for get json from client in Conformity process
  /// </summary>
  public class ConformityPropertyPocoJson
  {
    /// <summary>
    /// Id of the added object
    /// </summary>
    public int id { get; set; }

    /// <summary>
    /// Operator of the added object "PropertyComparatorValue property"
    /// </summary>
    public string propertyOperator { get; set; }

    /// <summary>
    /// Adapter object 
    /// </summary>
    public string propertyType { get; set; }

    /// <summary>
    /// Specific property type for DynamicData
    /// </summary>
    public string type { get; set; }

    /// <summary>
    /// Main property for the conformity property (generic element is type is DynamicData)
    /// </summary>
    public string property { get; set; }

    /// <summary>
    /// Value of the conformity Property
    /// </summary>
    public string value { get; set; }


    /// <summary>
    /// Unit of the value of the Conformity Property
    /// </summary>
    public string unitType { get; set; }

    /// <summary>
    /// Target of the identifier or null
    /// </summary>
    public string targetType { get; set; }
  }
}
