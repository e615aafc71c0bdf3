/*
 * Holds one property's result within a template: the ids of the agents that passed and failed it,
 * and a mean result.
 */
using System.Collections.Generic;

namespace Miletia.Manager.Common.Conformity
{
  public class JsonConformityPropertyDeviceResult
  {
    public IList<int> AgentsWithPropertySuccess { get; set; }

    public IList<int> AgentsWithPropertyFailure { get; set; }

    public double MeanResult { get; set; }

    public int PropertyId { get; set; }

    public int TemplateId { get; set; }

    public string TemplateName { get; set; }
  }
}
