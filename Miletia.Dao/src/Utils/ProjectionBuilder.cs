/*
 * Delegate that builds a TypedProjection from a property name string.
 */
using Miletia.Dao.Utils.Models;

namespace Miletia.Dao.Utils
{
    public delegate TypedProjection ProjectionBuilder(string property);
}
