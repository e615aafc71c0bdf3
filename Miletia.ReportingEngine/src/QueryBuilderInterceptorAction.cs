/*
 * Wraps a user-data cache refresh as a named interceptor action; each call to Do has the cache
 * populate its data through the request engine given at construction.
 */
using Miletia.Async;
using Miletia.Common.Manager.UserDataCache;
using Miletia.Dao.Interceptors;

namespace Miletia.ReportingEngine
{
    public class QueryBuilderInterceptorAction : IInterceptorAction
	{
	    private readonly IUserDataCache _userDataCache;
	    private readonly AsyncRequestEngine _asyncRequestEngine;
        public string Name { get; }

	    public QueryBuilderInterceptorAction(string name, IUserDataCache userDataCache, AsyncRequestEngine asyncRequestEngine)
	    {
		    Name = name;
	        _userDataCache = userDataCache;
	        _asyncRequestEngine = asyncRequestEngine;
		}

        public void Do()
        {
	        _userDataCache.PopulateData(_asyncRequestEngine);
        }
	}
}
