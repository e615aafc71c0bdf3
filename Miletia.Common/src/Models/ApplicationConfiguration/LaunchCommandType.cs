/*
 * Kinds of launch command, numbered by order starting with Agent at 0.
 */
namespace Miletia.Common.Models.ApplicationConfiguration
{
    public enum LaunchCommandType
    {
        Agent,
        File,
        Script
    }
}
