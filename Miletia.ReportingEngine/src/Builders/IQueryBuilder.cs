/*
 * Contract for a builder that exposes an SQL string and returns typed result lists.
 */
using System.Collections.Generic;


namespace Miletia.ReportingEngine.Builders
{
    public interface IQueryBuilder
    {
        string SqlQuery { get; }

        IList<T> GetData<T>();
    }
}
