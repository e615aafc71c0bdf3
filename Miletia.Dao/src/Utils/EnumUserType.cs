using System;
using NHibernate.Type;

namespace Miletia.Dao.Utils
{
    /// <summary>
    /// Stores an enum as its integer value.
    /// </summary>
    [Serializable]
    public class EnumUserType<T> : PersistentEnumType where T : Enum
    {
        public EnumUserType() : base(typeof(T))
        {
        }
    }
}
