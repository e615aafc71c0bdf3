/*
 * Protocol values are explicit ints, so each member's number stays fixed if the list is reordered.
 */
namespace Miletia.Web.Manager.Models {
	public enum CustomProtocol : int {
		RemoteDesktop = 0,
		SecureShell = 1,
		TeamViewer = 2,
		VNC = 3
	}
}
