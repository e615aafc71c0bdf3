/*
 * Self-service kinds: On is 0 and StartMenu is 1.
 */
namespace Miletia.Common.Models.ApplicationConfiguration
{
    public enum SelfServiceType
    {
        On,
        StartMenu
    }
}
