using System;
using NHibernate.Type;

namespace Miletia.Dao.Utils
{
    /// <summary>
    /// Stores a TimeSpan as its number of ticks.
    /// </summary>
    [Serializable]
    public class TimeSpanUserType : TimeSpanType
    {
    }
}
