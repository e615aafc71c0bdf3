/*
 * Role levels as ints; None is an alias of NoRight, and both equal 0.
 */
namespace Miletia.Web.Manager.Models.Options {
	public enum UserProfileRoleLevel : int
    {
		NoRight = 0,
		ViewRight = 1,
		FullRight = 2,
		FullRightDegraded = 3,
		None = NoRight
	}
}
