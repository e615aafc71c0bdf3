using Miletia.Common.Logging;
using Miletia.Common.Serialization;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Identity;
using Miletia.Manager.Common.Domain.Identity;
using Miletia.Manager.Common.Utils;
using Miletia.Web.Manager.Engine;
using Miletia.Web.Server.Administration;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace Miletia.Web.Manager
{
    /// <summary>
    /// Base for agent-facing HTTP handlers: it checks access, deserializes a Wrapper, blocks
    /// disallowed agents, dispatches by path, and serializes the result back with the serializer
    /// matching the request.
    /// </summary>
    public abstract class BaseHandler : IHttpHandler
    {
        /// <summary>
        /// Set per request in ProcessRequest and reused by SendResponse so the reply uses the same
        /// format as the request; this is sound only because IsReusable is false.
        /// </summary>
        private ISerializer _serializer;

        #region Methods

        /// <summary>
        /// Returning an Exception makes the base rethrow it after the session is closed; returning
        /// null sends no body.
        /// </summary>
        protected abstract object ProcessRequest(HttpContext context, string methodName, Wrapper wrapper);

        /// <summary>
        /// Creates a <see cref="IDaoContext"/>.
        /// </summary>
        /// <returns></returns>
        protected virtual IDaoContext CreateDaoContext()
        {
            // Each call opens a new context; callers dispose it with using.
            return DaoContext.Create(false);
        }

        /// <summary>
        /// Gets the binary format of a certificate based on its serial number, if the certificate is found.
        /// </summary>
        /// <param name="serialNumber">The serial number of the certificate.</param>
        protected virtual byte[] GetCertificate(string serialNumber)
        {
            // Stays null when the certificate is not found, so callers must handle a null result.
            byte[] certificateData = null;
            X509Certificate2 certificate = ServerAdministration.GetServerAdministration().GetCertificate(serialNumber);

            if (certificate != null)
            {
                certificateData = certificate.Export(X509ContentType.Cert);
            }
            else
            {
                Logger.GetLogger(this).Warn("Unable to retrieve a certificate using the given serial number");
            }

            return certificateData;
        }

        #endregion

        #region IHttpHandler Members

        /// <summary>
        /// Processes the request.
        /// </summary>
        public virtual void ProcessRequest(HttpContext context)
        {
            // Set the name of the current thread
            Miletia.Common.Utils.Utils.SetThreadName("Handler - ProcessRequest : " + context.Request.PathInfo);

            // Ensure that the requester is allowed to use the handler
            if (!HandlerUtils.CanProcessRequest(context))
            {
                // Returns with no body; any status is left to HandlerUtils.CanProcessRequest.
                return;
            }

            // Create the serializer regarding the request content type
            _serializer = Miletia.Common.Serialization.Serializer.GetSerializer(context.Request.ContentType);

            // De-serialize request body
            var wrapper = _serializer.DeSerialize(context.Request.InputStream) as Wrapper;

            // If the request allows the agent, continue to process request, otherwise send a 403 Error
            if (wrapper != null && AgentModeratorEngine.Instance.BlockNotAllowedAgent(wrapper, context.Request.UserHostAddress))
            {
                // The block check only runs when the body deserialized to a Wrapper, so a null
                // wrapper goes on to ProcessRequest unchecked.
                var message = "This agent has been blocked by the manager according to the current settings.";
                context.Response.StatusCode = 403;
                context.Response.StatusDescription = message;

                return;
            }

            // Method to call is the first element of the PathInfo (Ex. /command)
            string methodName = context.Request.PathInfo.Replace('/', ' ').Trim();
            // Stays null until the subclass returns; a thrown exception is rethrown after logging.
            object response = null;
            try
            {
                // Process request
                response = ProcessRequest(context, methodName, wrapper);
            }
            catch (Exception exc)
            {
                // The exception is logged and rethrown so the client receives an error status;
                // an Exception returned as a value is rethrown below.
                Logger.GetLogger(this).Error("An error occured while processing request for : " + methodName, exc);
                throw;
            }
            finally
            {
                // Closes the DAO session even when processing fails, so it must stay in finally.
                DaoHelper.CurrentHelper.CloseSession();
            }

            // Throw exception if necessary
            var exception = response as Exception;
            // The check comes after the session is closed so a rethrow never leaves the session
            // open.
            if (exception != null)
            {
                throw exception;
            }

            // Send response
            this.SendResponse(context, response);
        }

        /// <summary>
        /// Serialize an object into the response
        /// </summary>
        /// <param name="context">Context in which originates the request</param>
        /// <param name="response">Object to serialize in the response</param>
        private void SendResponse(HttpContext context, object response)
        {
            if (context == null) { throw new ArgumentNullException("context"); }

            if (response != null)
            {
                // Non-Wrapper results are wrapped first, because the serializer writes Wrapper
                // objects only.
                this.SendResponse(context, response as Wrapper ?? new Wrapper(response));
            }
        }

        /// <summary>
        /// Serialiaze a wrapper into the response
        /// </summary>
        /// <param name="context">Context in which originates the request</param>
        /// <param name="response">Wrapper to send to the client</param>
        private void SendResponse(HttpContext context, Wrapper response)
        {
            byte[] data = _serializer.Serialize(response);

            context.Response.BinaryWrite(data);
            // Flushes right away so the agent gets the bytes before the handler returns.
            context.Response.Flush();
        }

        /// <summary>
        /// Gets a value indicating whether another request can use this handler instance.
        /// </summary>
        public bool IsReusable => false;

        /// <summary>
        /// Returns Guid.Empty when lookup or creation fails; errors are logged, never thrown.
        /// </summary>
        public System.Guid RetrieveAgentIdentifier(Wrapper wrapper, bool allowCreateEntry)
        {
            System.Guid result = System.Guid.Empty;
            Logger.GetLogger(this).Debug($"Retrieve the agent identifier from Wrapper, allow create a new one : {allowCreateEntry}");
            try
            {
                using (var transaction = this.CreateDaoContext())
                {
                    try
                    {
                        var engine = new AgentIdentifierSearchEngine(transaction);
                        result = engine.RetrieveFrom(wrapper, allowCreateEntry);
                    }
                    catch (Exception exception)
                    {
                        // Inner failures go to the context's ExceptionHandled; the outer catch
                        // only sees errors thrown while creating or disposing the context.
                        transaction.ExceptionHandled(exception);
                    }
                }
            }
            catch (Exception exception)
            {
                string errorInformation = string.Format("A problem occured during retrieve existing AgentIdentifier for agent : {0}",
                                                        wrapper?.AgentIdentifier ?? System.Guid.Empty);
                Logger.GetLogger(this).Error(errorInformation, exception);
            }

            Logger.GetLogger(this).Debug($"Agent identifier retrieved : {result}");
            return result;
        }

        protected void UpdateLastViewInfo(System.Guid agentIdentifier)
        {
            // Guid.Empty means an identifier could not be resolved, so it is rejected before any
            // database access.
            if (agentIdentifier == System.Guid.Empty)
            {
                throw new ArgumentNullException("agentIdentifier");
            }

            using (var context = this.CreateDaoContext())
            {
                DaoAgentIdentity daoAgentIdentity = context.Create<DaoAgentIdentity>();
                AgentIdentityPoco itemPoco = daoAgentIdentity.Get(agentIdentifier);
                if (itemPoco != null)
                {
                    itemPoco.LastViewDateTime = DateTime.UtcNow;
                    // Seeing an agent clears its removed flag, so an agent that reports in again
                    // is restored.
                    itemPoco.Removed = false;

                    daoAgentIdentity.Update(itemPoco);
                }
            }
        }
        #endregion
    }
}
