/*
 * An agent update model with one settable DoByLibrary flag.
 */
namespace Miletia.Common.Models
{
    public interface IAgentUpdateModel
    {
        bool DoByLibrary { get; set; }
    }
}
