/*
 * Counts and lists the devices that share one result for a template property, with a compliant
 * flag.
 */
using System.Collections.Generic;

namespace Miletia.Manager.Common.Conformity
{
  public class JsonConformityTemplatePropertyDetailResult
  {
    public int ConformityDeviceNumber { get; set; }

    public string ConformityDeviceResult { get; set; }

    public bool Compliant { get; set; }

    public List<int> DevicesIdentifier { get; set; }

    /// <summary>
    /// Starts DevicesIdentifier as an empty list so callers can add ids without a null check.
    /// </summary>
    public JsonConformityTemplatePropertyDetailResult()
    {
      DevicesIdentifier = new List<int>();
    }
  }
}
