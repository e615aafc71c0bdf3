/*
 * Empty filter base: a dynamic group that also implements IFilter.
 */
namespace Miletia.Manager.Common.Domain.Groups
{
    public class Filter : GroupDynamic, IFilter
    {
    }
}
