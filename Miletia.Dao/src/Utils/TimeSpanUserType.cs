using System;
using System.Data.Common;
using NHibernate.Engine;
using NHibernate.Type;

namespace Miletia.Dao.Utils
{
    /// <summary>
    /// A TimeSpan read from a number of seconds, as the incident Duration formula counts them.
    /// </summary>
    [Serializable]
    public class TimeSpanUserType : TimeSpanType
    {
        public override object Get(DbDataReader rs, int index, ISessionImplementor session)
        {
            return TimeSpan.FromSeconds(Convert.ToDouble(rs[index]));
        }
    }
}
