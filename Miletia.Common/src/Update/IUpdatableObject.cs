/*
 * An object whose Update returns a T constrained to IUpdatedObject.
 */
namespace Miletia.Common.Update
{
    public interface IUpdatableObject<T> where T : IUpdatedObject
    {
        T Update();
    }
}
