namespace Miletia.Manager.Common.Domain.Common
{
    /// <summary>
    /// Marks a persisted entity; Entity adds the Id, while views without a key implement it alone.
    /// </summary>
    public interface IEntity
    {
    }
}
