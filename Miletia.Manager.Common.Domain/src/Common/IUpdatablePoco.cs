using Miletia.Common.Update;

namespace Miletia.Manager.Common.Domain.Common
{
    /// <summary>
    /// Entity whose Update returns its updated form, or null when nothing changed.
    /// </summary>
    public interface IUpdatablePoco : IUpdatableObject<IUpdatedPoco>, IUpdatedPoco
    {
    }
}
