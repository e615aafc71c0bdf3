/*
 * Backup appSettings remove entry; only its inherited Key matters.
 */
namespace Miletia.InstallationTools.Models
{
	public class RemoveSetting : Setting
	{
	}
}
