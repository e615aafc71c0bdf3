namespace Miletia.Common.Update
{
    /// <summary>
    /// Updated form of an updatable object.
    /// </summary>
    public interface IUpdatedObject
    {
    }
}
