/*
 * Holds the shared pulse step, while subclasses decide when it runs and implement the start, stop,
 * reset and frequency members. ExecutePulse repeats the server hello while it has not succeeded,
 * then asks the service for its tasks queue. A flag read and written under a lock makes a pulse
 * return early while another is marked in progress.
 */
using System;
using Miletia.Common.Agent;
using Miletia.Common.Logging;

namespace Miletia.Agent.Core.PulseEngines
{
	/// <summary>
	/// Abstract class for all the pulse engines
	/// </summary>
	public abstract class AgentCorePulseEngine : IAgentCorePulseEngine
	{

		#region Fields
		
		protected readonly ILogger logger;

		protected readonly IAgentCorePulseService service;

		private bool isPulsing;

		private readonly object pulseLock = new object();

		protected bool IsPulsing
		{
			get
			{
				lock (pulseLock)
				{
					return isPulsing;
				}
			}
			set
			{
				lock (pulseLock)
				{
					isPulsing = value;
				}
			}
		}

		#endregion



		#region Constructors

		protected AgentCorePulseEngine(IAgentCorePulseService service)
		{
			this.service = service;
			logger = Logger.GetLogger(this);
		}

		#endregion



		#region Methods

		#region Protected
		
		protected void ExecutePulse()
		{
			if (service == null)
			{
				logger.Warn("Service is null, cannot execute pulse.");
				return;
			}
			if (IsPulsing)
			{
				logger.Warn("Pulse already in progress, skipping this one.");
				return;
			}
			IsPulsing = true;
			
			// Errors from the hello are logged and swallowed, so a failed hello still lets the
			// tasks request run.
			if (!service.IsHelloSucceeded)
			{
				try
				{
					service.RefreshServer();
				}
				catch (Exception ex)
				{
					logger.Error("An error occurred while getting hello response.", ex);
				}
			}
			
			try
			{
				service.GetTasksQueue();
			}
			catch (Exception ex)
			{
				logger.Error("An error occurred while performing request GetTasksQueue.", ex);
			}
			
			// Both calls catch Exception, so this reset is also reached after failed requests;
			// without it every later pulse would be refused as already in progress.
			IsPulsing = false;
		}
		
		#endregion

		public abstract void Start();

		public abstract void UpdatePulseFrequency(bool applyTimerChange = true);

		public abstract void Stop();

		public abstract void Reset();

		public abstract void Dispose();

		#endregion
	}
}
