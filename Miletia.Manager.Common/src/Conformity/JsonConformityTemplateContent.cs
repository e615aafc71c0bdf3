using System.Collections.Generic;

namespace Miletia.Manager.Common.Conformity
{
  /// <summary>
  /// Represents a conformity template 
  /// </summary>
  public class JsonConformityTemplateContent
  {
    /// <summary>
    /// Each entry is one category of the template.
    /// </summary>
    public IList<JsonConformityCategoryContent> Properties { get; set; }

    public string Name { get; set; }
    
    /// <summary>
    /// Template description
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Template id
    /// </summary>
    public int TemplateId { get; set; }
  }
}
