/*
 * Explicit int values keep each plugin state's number fixed even if members are reordered.
 */
namespace Miletia.Web.Manager.Controllers {
	public enum PluginState : int {
		UpToDate = 0,
		OutDated = 1,
		NotInstalled = 2
	}
}
