/*
 * Turns each query row into a dictionary from column alias to value, and passes the list of rows
 * through unchanged.
 */
using System.Collections;
namespace Miletia.ReportingEngine.Builders
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using global::Miletia.ReportingEngine.Query;
    using global::Miletia.ReportingEngine.Query.Filters;
    using NHibernate;
    using NHibernate.Transform;

    public class Transformer<T> : IResultTransformer
    {
        public object TransformTuple(object[] tuple, string[] aliases)
        {
            IDictionary<string, object> row = new Dictionary<string, object>();

            // Activator.CreateInstance<T> needs T to have a public parameterless constructor,
            // otherwise this throws.
            var value = Activator.CreateInstance<T>();

            for (var i = 0; i < tuple.Length; i++)
            {
                if (typeof(T).GetProperties().SingleOrDefault(x => x.Name == aliases[i]) != null)
                {
                    // A row with two columns sharing an alias makes Dictionary.Add throw.
                    row.Add(aliases[i], tuple[i]);
                }
                else
                {
                    row.Add(aliases[i], tuple[i]);
                }
            }

            return row;
        }

        public IList TransformList(IList collection)
        {
                // Returns the same list, now holding the dictionaries built per row.
                return collection;
        }

    }
}
