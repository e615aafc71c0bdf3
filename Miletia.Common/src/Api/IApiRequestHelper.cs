/*
 * Builds a Request for an API path; timeout defaults to TimeSpan.Zero.
 */
using System;

namespace Miletia.Common.Api
{
    public interface IApiRequestHelper
    {
        Request CreateRequest(string path, TimeSpan timeout = default);
    }
}
