/*
 * Dispatches agent HTTP commands by lowercased name. Certificate requests go straight to
 * GetCertificate, requests carrying a wrapper go through ProcessWrapper, and download or upload
 * requests without a wrapper go to the file handler. The wrapper path resolves the agent
 * identifier first. When none is found, only the task-queue, ack and send-response commands are
 * served, through reboot-agent handling. Otherwise the call is guarded by a static per-agent list,
 * so the same agent cannot have two requests running at once in this process. The inner
 * ProcessWrapper picks a DAO context, runs the matching handler and passes most errors to
 * ExceptionHandled before rethrowing them.
 */
namespace Miletia.Web.Manager
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Web;
	using Handlers;
	using NHibernate;
	using Common.Actions;
	using Common.Logging;
	using Common.Serialization;
	using static Common.Serialization.Wrapper;
	using Dao;

	public class Handler : BaseHandler
	{
		/// <summary>
		/// AgentsWorking is static and shared by every Handler instance; each access in this class
		/// takes this lock.
		/// </summary>
		private static readonly object _agentsWorkingLocker = new object();
		private static readonly IList<Guid> AgentsWorking = new List<Guid>();

		private const string CMD_GET_TASKS = "gettasksqueue";
		private const string CMD_GET_ACK_COMMANDS = "ackcommands";
		private const string CMD_GET_RESPONSE = "sendresponse";
		private const string CMD_DECLARE_AGENT = "hello";
		private const string CMD_DISCONNECT_AGENT = "goodbye";
		
		private const string CMD_AGENT2MANAGER = "download";
		private const string CMD_MANAGER2AGENT = "upload";

		private const string CMD_MONITORING_RESPONSE = "sendresponsemonitoring";

		private const string CMD_ROLE_ADD = "addagent";
		private const string CMD_ROLE_DEL = "removeagent";

		private const string CMD_ROLE_CERT = "getcertificat";

		private readonly ILogger _logger;

		public Handler()
		{
			_logger = Logger.GetLogger(this);
		}

		/// <summary>
		/// Unlike EnlistmentHandler, a null wrapper is accepted. It leads to GetCertificate with
		/// null, to the file-transfer path, or to a null result for any other name.
		/// </summary>
		protected override object ProcessRequest(HttpContext context, string name, Wrapper wrapper)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}

			if (String.IsNullOrWhiteSpace(name))
			{
				throw new ArgumentNullException("name");
			}

			object result = null;
			// The lowercased name lets the later == comparisons against the lowercase constants
			// act case-insensitively.
			var action = name.ToLower();

			if (CMD_ROLE_CERT.Equals(action, StringComparison.InvariantCultureIgnoreCase))
			{
				result = GetCertificate(wrapper?.Object as string);
			}
			else if (wrapper != null)
			{
				result = ProcessWrapper(context, action, wrapper);
			}
			else if (action == CMD_AGENT2MANAGER || action == CMD_MANAGER2AGENT)
			{
				result = ProcessContext(context, action);
			}

			return result;
		}

		private object ProcessContext(HttpContext context, string actionName)
		{
			object result = null;

			// The elapsed time is measured with DateTime.Now and logged in seconds, together with
			// the client address, after the DAO context is disposed.
			DateTime start = DateTime.Now;
			using (var dao = CreateDaoContext())
			{
				var handler = new Handlers.HandleFile(dao);
				switch (actionName.ToLower())
				{
					case CMD_AGENT2MANAGER:
						result = handler.FileDownload(context);
						break;

					case CMD_MANAGER2AGENT:
						result = handler.FileUpload(context);
						break;
				}
			}

			_logger.Info("Process {0} for the agent ip {1}, time elapsed : {2} seconds", actionName, context.Request.UserHostAddress, (DateTime.Now - start).TotalSeconds);

			return result;
		}

		private object ProcessManagerTests(HttpContext context, string actionName)
		{
			object result = null;
			_logger.Debug("Handler - Distpatch tests request");

			using (var dao = CreateDaoContext())
			{
				var test = new HandleManagerTest(dao);
				// Matches exactly "testmail" or "testrules", or any name starting with
				// "checkrule"; any other name returns null.
				if (actionName == "testmail") result = test.AddCommandManager();
				else if (actionName == "testrules") result = test.AddMonitoringRules();
				else if (actionName.StartsWith("checkrule")) result = test.ForceCheckMonitoringRule(context);
			}

			return result;
		}

		private bool AgentIsLocked(Guid agentIdentifier)
		{
			lock (_agentsWorkingLocker)
			{
				return AgentsWorking.Contains(agentIdentifier);
			}
		}

		/// <summary>
		/// The add and the recheck take the lock separately, so the result is true unless another
		/// thread removed the identifier in between. After TryLockAgent has succeeded, the
		/// identifier is already present and this call adds nothing.
		/// </summary>
		private bool LockAgent(Guid agentIdentifier)
		{
			lock (_agentsWorkingLocker)
			{
				if (!AgentsWorking.Contains(agentIdentifier))
				{
					AgentsWorking.Add(agentIdentifier);
				}
			}

			return AgentIsLocked(agentIdentifier);
		}

		/// <summary>
		/// The check and the add happen under one lock, so two concurrent requests for the same
		/// agent cannot both get true.
		/// </summary>
		private bool TryLockAgent(Guid agentIdentifier)
		{
			lock (_agentsWorkingLocker)
			{
				if (AgentsWorking.Contains(agentIdentifier))
				{
					return false;
				}

				AgentsWorking.Add(agentIdentifier);
				return true;
			}
		}

		/// <summary>
		/// Returns true when the identifier is absent on the follow-up check, including when it was
		/// never present.
		/// </summary>
		private bool UnlockAgent(Guid agentIdentifier)
		{
			lock (_agentsWorkingLocker)
			{
				if (AgentsWorking.Contains(agentIdentifier))
				{
					AgentsWorking.Remove(agentIdentifier);
				}
			}

			return !AgentIsLocked(agentIdentifier);
		}

		private object ProcessWrapper(HttpContext context, string actionName, Wrapper wrapper)
		{
			object result = null;

			// Only hello and addagent force the token search when resolving the identifier.
			bool forceSearchToken = CMD_ROLE_ADD.Equals(actionName, StringComparison.InvariantCultureIgnoreCase) || CMD_DECLARE_AGENT.Equals(actionName, StringComparison.InvariantCultureIgnoreCase);
			// Keeps the identifier the agent sent, because the next line overwrites it; the
			// reboot-agent calls below use this original value.
			var oldGuid = wrapper.AgentIdentifier;
			wrapper.AgentIdentifier = RetrieveAgentIdentifier(wrapper, forceSearchToken);
			if (wrapper.AgentIdentifier == Guid.Empty)
			{
				using (var dao = DaoContext.Create())
				{
					// Without a resolved identifier, only gettasksqueue, ackcommands and
					// sendresponse are served, through reboot-agent methods. Any other command
					// throws an exception that this method does not catch.
					var handle = new HandleCommand(dao);
					if (CMD_GET_TASKS.Equals(actionName, StringComparison.InvariantCultureIgnoreCase))
					{
						var processingCommand = false;
						// The revision says how the payload is packed. "rev-1" expects a non-empty
						// WrapperMulti whose last element is the flag. "rev-2" expects a
						// two-element object array with the flag at index 1, or a bare bool. For
						// example, under "rev-2" the payload new object[]{info, true} gives true,
						// while a one-element array gives false. Any other revision leaves the
						// flag false.
						if (wrapper.Revision == "rev-1")
						{
							// A direct cast, so a payload of another type throws
							// InvalidCastException; only null reaches the empty check.
							var wrapperMulti = (WrapperMulti) wrapper.Object;
							if (wrapperMulti == null || wrapperMulti.Count == 0) { throw new System.IO.InvalidDataException("The wrapper object does not contains expected data !"); }
							var last = wrapperMulti.Last();
							processingCommand = last is bool && (bool) last;
						}
						else if (wrapper.Revision == "rev-2")
						{
							// with revision 2, we change the way we communicate agentInfo and processingCommand
							var wrap = wrapper.Object as object[];
							if (wrap != null && wrap.Length == 2)
							{
								processingCommand = wrap[1] is bool && (bool)wrap[1];
							}
							else if (wrapper.Object is bool)
							{
								// for backward compatibility, send false as default
								processingCommand = (bool)wrapper.Object;
							}
						}

						_logger.Warn(string.Format("Incoming agent {0} [{1}] with AgentIdentifier {2} is processing commands : {3}", context.Request.UserHostName, context.Request.UserHostAddress, oldGuid, processingCommand));

						// A reboot task is requested only when the agent reports it is not
						// processing commands; otherwise result stays null.
						if (!processingCommand) { result = handle.GetRebootAgentTask(oldGuid, context.Request); }
					}
					else if (CMD_GET_ACK_COMMANDS.Equals(actionName, StringComparison.InvariantCultureIgnoreCase)) { result = handle.ProcessRebootAgentAckCommand(wrapper); }
					else if (CMD_GET_RESPONSE.Equals(actionName, StringComparison.InvariantCultureIgnoreCase)) { result = handle.ProcessRebootAgentSendResponse(wrapper); }
					else { throw new Exception("No agent identifier found, abort request !"); }
				}
			}
			else
			{
				// Agent identifier exists.
				try
				{
					// This runs before the lock attempt, so requests later rejected with 422 still
					// call UpdateLastViewInfo.
					UpdateLastViewInfo(wrapper.AgentIdentifier);

					
					if (TryLockAgent(wrapper.AgentIdentifier))
					{
						try
						{
							LockAgent(wrapper.AgentIdentifier);
							result = ProcessWrapper(actionName, wrapper);
							// A plain == works here because the caller already lowercased the
							// action name.
							if (actionName == CMD_GET_TASKS)
							{
								//result is a List<Task>
								var getTaskResult = result as List<Common.Command.Task>;
								// All returns true for an empty list, so both an empty task list
								// and tasks without commands produce 204; the list is still
								// returned as the result.
								if (getTaskResult != null && getTaskResult.All(t => t.Commands.Count == 0))
								{
									context.Response.StatusCode        = 204;
									context.Response.StatusDescription = $"No task found for the agent {wrapper.AgentIdentifier}";
								}
							}
						}
						catch (Exception ex)
						{
							// Errors from the inner dispatch are logged and mapped to 500 here, so
							// they never reach the outer catch that returns the exception. A throw
							// inside the inner ProcessWrapper leaves result null.
							var exMessage = $"The manager tried to process action {actionName} for the agent {wrapper.AgentIdentifier} ({context.Request.UserHostAddress})"; 
							_logger.Error(exMessage, ex);
							context.Response.StatusCode        = 500;
							context.Response.StatusDescription = $"An error occurs while processing {actionName} request.";
						}
						finally
						{
							// The agent is released on both success and failure, so a failed
							// request does not block the agent's next one.
							UnlockAgent(wrapper.AgentIdentifier);
						}
					}
					else
					{
						// A second concurrent request for the same agent is answered with 422 and
						// a null result instead of waiting.
						var message =
							$"The manager cannot process action {actionName} for the agent {wrapper.AgentIdentifier} ({context.Request.UserHostAddress}) : Already processing request";
						_logger.Error(message);
						context.Response.StatusCode = 422; // Status code Unporcessable Entity
						context.Response.StatusDescription = "A request is already processing for this agent";
					}

					
					
				}
				catch (Exception ex)
				{
					// This reached only by errors outside the locked block, such as from
					// UpdateLastViewInfo; the session is closed and the exception is returned as
					// the result.
					DaoHelper.CurrentHelper.CloseSession();
					result = ex;
				}
			}

			return result;
		}

		private object ProcessWrapper(string actionName, Wrapper wrapper)
		{
			object result = null;

			// Only the two response commands get a context created with an interceptor; every
			// other command uses the plain context.
			var daoCtx = actionName.ToLower() == CMD_MONITORING_RESPONSE || actionName.ToLower() == CMD_GET_RESPONSE
							 ? DaoContext.CreateWithInterceptor()
							 : DaoContext.Create();
			using (daoCtx)
			{
				switch (actionName.ToLower())
				{
					case CMD_DECLARE_AGENT:
						try
						{
							var hello = new HandleAgent(daoCtx);
							result = hello.AgentSayHello(wrapper);
						}
						catch (Exception ex)
						{
							// For hello, NHibernate's ObjectNotFoundException becomes a
							// HelloResult with ForceAddAgent set. Any other exception goes to
							// ExceptionHandled and is not rethrown, so result stays null.
							if (!(ex is ObjectNotFoundException))
							{
								const string msg = "An error occurs while agent say hello !";
								daoCtx.ExceptionHandled(ex, msg);
							}
							else
							{
								result = new HelloResult()
								{
									ForceAddAgent = true
								};
							}
						}
						break;

					case CMD_DISCONNECT_AGENT:
						try
						{
							var hello = new HandleAgent(daoCtx);
							result = hello.AgentSayGoodbye(wrapper);
						}
						catch (Exception ex)
						{
							const string msg = "An error occurs while processing a goodbye agent";
							daoCtx.ExceptionHandled(ex, msg);
							// The bare throw keeps the original stack trace; the exception then
							// reaches the 500 handling in the caller.
							throw;
						}
						break;

					case CMD_GET_RESPONSE:
						try
						{
							var sendResponse = new HandleCommand(daoCtx);
							result = sendResponse.TaskReceiptResponse(wrapper);
						}
						catch (Exception ex)
						{
							const string msg = "An error occurs while processing a send response";
							daoCtx.ExceptionHandled(ex, msg);
							throw;
						}
						break;

					case CMD_GET_ACK_COMMANDS:
						try
						{
							var ackCommmands = new HandleCommand(daoCtx);
							result = ackCommmands.AckCommands(wrapper);
						}
						catch (Exception ex)
						{
							const string msg = "An error occurs while processing a ack command";
							daoCtx.ExceptionHandled(ex, msg);
							throw;
						}
						break;

					case CMD_GET_TASKS:
						try
						{
							var getTask = new HandleCommand(daoCtx);
							result = getTask.GetTasksQueue(wrapper);
						}
						catch (Exception ex)
						{
							const string msg = "An error occurs while processing a get task queue";
							daoCtx.ExceptionHandled(ex, msg);
							throw;
						}
						break;

					case CMD_MONITORING_RESPONSE:
						try
						{
							var monitoringResponse = new HandleMonitoring(daoCtx);
							result = monitoringResponse.MonitoringReceiptResponse(wrapper);
						}
						catch (Exception ex)
						{
							const string msg = "An error occurs while processing a monitoring rule response";
							daoCtx.ExceptionHandled(ex, msg);
							// Monitoring errors are not rethrown; the agent receives false
							// instead.
							result = false;
						}
						break;

					case CMD_ROLE_ADD:
						try
						{
							var addAgent = new HandleEnrollement(daoCtx);
							result = addAgent.AddAgent(wrapper);
						}
						catch (Exception ex)
						{
							const string msg = "An error occurs while processing a add agent";
							daoCtx.ExceptionHandled(ex, msg);
							throw;
						}
						break;

					case CMD_ROLE_DEL:
						try
						{
							var remAgent = new HandleEnrollement(daoCtx);
							result = remAgent.RemoveAgent(wrapper);
						}
						catch (Exception ex)
						{
							const string msg = "An error occurs while processing a remove agent";
							daoCtx.ExceptionHandled(ex, msg);
							throw;
						}
						break;
				}
			}

			return result;
		}
	}
}
