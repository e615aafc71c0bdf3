namespace Miletia.Manager.Common.Conformity
{
  /// <summary>
  /// Represents a conformity category in the conformity properties tab
  /// </summary>
  public class JsonConformityCategoryContent
  {
    /// <summary>
    /// Id of the conformity category
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Value of the conformity category
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// PropertyComparatorValue of the conformity category
    /// </summary>
    public int PropertyOperator { get; set; }
    
    /// <summary>
    /// Wanted PropertyType of the conformity category
    /// </summary>
    public int PropertyType { get; set; }
    
    /// <summary>
    /// Wanted Type of the conformity category
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// UnitType of the conformity category
    /// </summary>
    public int UnitType { get; set; }

    /// <summary>
    /// Property of the conformity category
    /// </summary>
    public string Property { get; set; }

    /// <summary>
    /// Target of the identifier property
    /// </summary>
    public int TargetType { get; set; }
  }
}
