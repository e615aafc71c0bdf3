/*
 * Base for compliance interceptor actions: holds the action name, which subclasses pass to the
 * conformity engine, and a logger for their errors.
 */
using Miletia.Common.Logging;
using Miletia.Dao.Interceptors;

namespace Miletia.Manager.Conformity
{
	public abstract class ComplianceBaseInterceptorAction : IInterceptorAction
	{
		protected readonly ILogger _logger;

		public string Name { get; }

		protected ComplianceBaseInterceptorAction(string name)
		{
			Name = name;
			_logger = Logger.GetLogger(this, "Compliance");
		}

		#region IInterceptorAction Members

		public abstract void Do();

		#endregion
	}
}
