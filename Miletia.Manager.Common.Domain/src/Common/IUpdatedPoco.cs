using Miletia.Common.Update;

namespace Miletia.Manager.Common.Domain.Common
{
    /// <summary>
    /// Entity produced by the Update of an updatable entity.
    /// </summary>
    public interface IUpdatedPoco : IUpdatedObject
    {
    }
}
