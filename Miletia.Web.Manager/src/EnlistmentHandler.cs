/*
 * Routes enrollment requests by command name. A certificate request is answered directly by
 * GetCertificate from the wrapper's string payload. Add and remove requests first resolve the
 * agent identifier and call UpdateLastViewInfo, then run through an enrollment handler bound to a
 * new DAO context. Failures in the add and remove path close the current DAO session and are
 * handed back as the result object rather than thrown.
 */
namespace Miletia.Web.Manager
{
	using System;
	using System.Web;
	using Handlers;
	using Common.Serialization;
	using Dao;

	public class EnlistmentHandler : BaseHandler
	{
		private const string CMD_ROLE_ADD = "addagent";
		private const string CMD_ROLE_DEL = "removeagent";
		private const string CMD_ROLE_CERT = "getcertificat";

		/// <summary>
		/// The context and the wrapper must be non-null, and the name must not be blank. These
		/// checks throw before the try block, so they are never turned into returned results.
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

			if (wrapper == null)
			{
				throw new ArgumentNullException("wrapper");
			}

			object result = null;

            var logger = Common.Logging.Logger.GetLogger(this);
            logger.Debug("Handler Enlistment - Distpatch request");

            if (CMD_ROLE_CERT.Equals(name, StringComparison.InvariantCultureIgnoreCase))
            {
	            result = GetCertificate(wrapper.Object as string);
            }
            else
            {
                try
                {
                    // Only addagent passes true as the second argument; removeagent and any other
                    // name pass false.
                    wrapper.AgentIdentifier = RetrieveAgentIdentifier(wrapper, CMD_ROLE_ADD.Equals(name, StringComparison.InvariantCultureIgnoreCase));

                    UpdateLastViewInfo(wrapper.AgentIdentifier);
                    using (var dao = DaoContext.Create())
                    {
                        // The name is lowercased to match the lowercase constants, so "AddAgent"
                        // matches too. Any other name leaves result null, but the identifier
                        // lookup and UpdateLastViewInfo have still run.
                        switch (name.ToLower())
                        {
                            case CMD_ROLE_ADD:
	                            var add = new Handlers.HandleEnrollement(dao);
                                result = add.AddAgent(wrapper);
                                break;

                            case CMD_ROLE_DEL:
	                            var del = new Handlers.HandleEnrollement(dao);
                                result = del.RemoveAgent(wrapper);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The shared helper's session is closed before the exception object is
                    // returned as the response value.
                    DaoHelper.CurrentHelper.CloseSession();
                    result = ex;
                }
            }

			return result;
		}
	}
}
