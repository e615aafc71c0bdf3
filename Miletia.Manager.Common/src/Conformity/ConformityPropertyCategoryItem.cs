/*
 * Pairs one client-sent conformity property with a description text.
 */
namespace Miletia.Manager.Common.Conformity
{
  public class ConformityPropertyCategoryItem
  {
    public ConformityPropertyPocoJson Property { get; set; }

    public string Description { get; set; }
  }
}
