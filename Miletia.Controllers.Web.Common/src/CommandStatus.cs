/*
 * Two-member enum: Create is 0, the default, and Edit is 1.
 */
namespace Miletia.Controllers.Web.Common
{
    public enum CommandStatus
    {
        Create,
        Edit
    }
}
