/*
 * Wraps the collection from HttpUtility.ParseQueryString so that ToString yields a URL-encoded
 * query string. The indexer adds, replaces or removes a parameter depending on whether the new
 * value is null.
 */
namespace Miletia.AndroidDevicesManagement.Models;

using System;
using System.Collections.Specialized;
using System.Web;

public class QueryParameters
{
    private readonly NameValueCollection _queryParameters;

    public QueryParameters()
    {
        // Parsing an empty string gives the special collection whose ToString joins encoded
        // name=value pairs with &.
        _queryParameters = HttpUtility.ParseQueryString(string.Empty);
    }

    public object this[string name]
    {
        get => _queryParameters[name];
        set
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));

            // A parameter whose stored value is empty or whitespace counts as absent.
            var containsParameter = !string.IsNullOrWhiteSpace(_queryParameters[name]);
            // A non-null value is added when absent or overwritten when present, stored as its
            // string form; a null value removes a present parameter and otherwise does nothing.
            // For example, setting "page" to 2 and then to null leaves an empty query.
            if (value != null || !containsParameter)
            {
                if (value != null && !containsParameter)
                {
                    _queryParameters.Add(name, $"{value}");
                }
                else if (value != null)
                {
                    _queryParameters[name] = $"{value}";
                }
            }
            else
            {
                _queryParameters.Remove(name);
            }
        }
    }

    /// <summary>
    /// Returns a string that represents the current query parameters.
    /// </summary>
    public override string ToString()
    {
        return _queryParameters.ToString();
    }
}
