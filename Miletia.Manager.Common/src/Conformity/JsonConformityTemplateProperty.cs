/*
 * Summarises one conformity template for display: its id, name and description, its property
 * groups, device count, compliance figure, and calculating and published flags.
 */
using System.Collections.Generic;

namespace Miletia.Manager.Common.Conformity
{
  public class JsonConformityTemplateProperty
  {
    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public List<JsonConformityTemplatePropertyGroup> TemplateGroups { get; set; }

    public int DevicesNb { get; set; }

    public double Compliance { get; set; }

    public bool IsCalculating { get; set; }

    public bool IsPublished { get; set; }
  }
}
