/*
 * Parameterless, void delegate type; handlers receive no data about the configuration change.
 */
namespace Miletia.Web.Manager.Engine {
	public delegate void DatabaseConfigurationEventHandler();
}
