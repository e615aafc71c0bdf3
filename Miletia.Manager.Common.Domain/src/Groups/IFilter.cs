namespace Miletia.Manager.Common.Domain.Groups
{
    /// <summary>
    /// Marks a group that is used as a filter.
    /// </summary>
    public interface IFilter
    {
    }
}
