using System.Collections.Generic;

namespace Miletia.Manager.Common.Conformity
{
  /// <summary>
  /// A template result
  /// </summary>
  public class JsonConformityTemplatePropertyResult
  {
    /// <summary>
    /// The template id
    /// </summary>
    public int TemplateId { get; set; }

    /// <summary>
    /// The description of the result
    /// </summary>
    public string DescriptionString { get; set; }

    /// <summary>
    /// The radio button decription of the result
    /// </summary>
    public string RadioButtonDescription { get; set; }

    /// <summary>
    /// The property id
    /// </summary>
    public int PropertyId { get; set; }

    /// <summary>
    /// The devices result
    /// </summary>
    public List<JsonConformityTemplatePropertyDetailResult> DevicesResult { get; set; }
  }
}
