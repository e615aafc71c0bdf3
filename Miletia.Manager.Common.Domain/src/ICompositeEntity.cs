/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace Miletia.Manager.Common.Domain
{
    public class ICompositeEntity
    {
        #region Constructor

        public ICompositeEntity()
        {
        }

        #endregion
    }
}
