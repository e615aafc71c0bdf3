/*
 * Delegate that maps a property name to a string and returns the property's NHibernate IType
 * through an out parameter.
 */
using System.Diagnostics.CodeAnalysis;
using NHibernate.Type;

namespace Miletia.Dao.Utils
{
    public delegate string WhereClausePropertyMapper(string propertyName, out IType propertyType);
}
