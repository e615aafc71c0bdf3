/*
 * Holds a template's device count and a compliance value that may be null.
 */
namespace Miletia.Manager.Common.Conformity
{
  public class JsonConformityTemplateResult
  {
    public int? Compliance { get; set; }

    public int DeviceNb { get; set; }
  }
}
