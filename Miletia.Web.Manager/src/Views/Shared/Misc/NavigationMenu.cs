/*
 * Holds the URL fragment path used to link to patch management.
 */
namespace Miletia.Web.Manager.Views.Shared.Misc
{
	public static class NavigationMenu
	{
      public const string PatchManagement = "#/PatchManagement";
	}
}
