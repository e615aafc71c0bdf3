/*
 * Base group contract: a single settable Name.
 */
namespace Miletia.Manager.Common.Domain.Groups
{
    public interface IGroup
    {
        string Name { get; set; }
    }
}
