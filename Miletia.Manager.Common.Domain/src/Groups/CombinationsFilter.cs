/*
 * Logical combination of filters: And is 0, Or is 1.
 */
namespace Miletia.Manager.Common.Domain.Groups
{
    public enum CombinationsFilter
    {
        And,
        Or
    }
}
