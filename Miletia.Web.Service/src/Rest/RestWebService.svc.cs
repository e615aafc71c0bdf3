/*
 * Implements the REST operations. Each call checks Basic credentials through
 * WebServiceAuthenticator, fetches data from the reporting engine, serializes it with ExportUtils
 * and returns it as a memory stream with a matching content type. Entity calls also refresh plugin
 * state and build a request from the query string inside a DAO transaction. Validation or lookup
 * failures become an error list exported in the same format. Every handled call allows any origin
 * through CORS.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Miletia.Manager.Common.Models;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Utils;

using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.WebService;

using System.ServiceModel.Web;
using System.ServiceModel;
using Miletia.ReportingEngine.Old;
using Miletia.Web.Service.Rest;
using System.Collections;
using Miletia.Manager.PluginsEngine;

using Miletia.ReportingEngine;
using Miletia.Common.Logging;

using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.WebService;

using ExportType = Miletia.Manager.Common.Models.WebService.ExportType;

namespace Miletia.Web.Service.Rest
{
    [ServiceBehavior]
    public class RestWebService : IRestWebService
    {

        /// <summary>
        /// Relative to the application root; RestRedirectionModule appends it to the first path
        /// segment to build its rewrite target, so it must match where the .svc file lives.
        /// </summary>
        public const string Service = "Rest/RestWebService.svc";


        /// <summary>
        /// Gel All Datas From a pre Make template
        /// </summary>
        /// <param name="requestName"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public Stream GetDatasFromTemplate(string requestName, string format)
        {
            #region CODE
            Stream response = null;
            WebOperationContext context = WebOperationContext.Current;
            // Without a web operation context nothing is authenticated or sent, and the method
            // returns null.
            if (context != null)
            {
                WebServiceAuthenticator authenticator = new WebServiceAuthenticator();
                // On failure the authenticator has already set 401 and the challenge header, and
                // the response stays null.
                if (authenticator.AuthenticateRequest(WebOperationContext.Current))
                {
                    ExportType exportType = ExportUtils.GetExportType(format);
                    var templateData = ReportingEngine.Old.Reporting.GetDatasFromTemplate(requestName);
                    object result = ExportUtils.Export(templateData, exportType);
                    // Export yields either text or bytes: text is sent as UTF-8, bytes unchanged.
                    response = new MemoryStream(result is string ? Encoding.UTF8.GetBytes(result as string) : result as byte[]);
                    context.OutgoingResponse.ContentType = ExportUtils.GetContentType(exportType);
                }

                // Added whether or not authentication passed, so browsers on other origins can
                // also read a 401.
                context.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
            }
            #endregion
            return response;
        }

        /// <summary>
        /// Load plugins in Manager
        /// And add file not installed
        /// </summary>
        private void LoadPlugins()
        {
            #region CODE
            DaoFactory factory = new DaoFactory();
            DaoTransaction transaction = factory.CreateDaoTransaction();
            // The session begun here is closed at the end of the method.
            transaction.Begin();
            DaoPlugin daoPlugin = factory.CreateDaoPlugin(transaction);

            PluginsManager manager = PluginsManager.Instance;

            var plugins = manager.GetPlugins();
            foreach (PluginWrapper plugin in plugins)
            {
                // Looks up the stored record by plugin name. The result may be null, and
                // InitializePlugin takes it by ref, so it may reassign it.
                PluginPoco pluginBdd = daoPlugin.Get(plugin.Plugin.PluginName);
                manager.InitializePlugin(plugin, ref pluginBdd);
            }

            // Read after the initialization pass. Every stored record is then passed to
            // MarkPluginUninstalled and written back.
            var daoPlugins = daoPlugin.GetAll();
            foreach (PluginPoco plugin in daoPlugins)
            {
                manager.MarkPluginUninstalled(plugin);
                daoPlugin.Update(plugin);
            }

            transaction.CloseSession();
            #endregion
        }

        /// <summary>
        /// Get All Datas From Entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public Stream GetEntity(string entity, string format)
        {
            #region CODE
            Stream response = null;
            WebOperationContext context = WebOperationContext.Current;
            if (context != null)
            {
                WebServiceAuthenticator authenticator = new WebServiceAuthenticator();
                Logger.GetLogger(this).Info("Begin using WebService");
                if (authenticator.AuthenticateRequest(WebOperationContext.Current))
                {
                    // Plugin state is refreshed on every authenticated call, before the query is
                    // parsed.
                    LoadPlugins();
                    Logger.GetLogger(this).Debug("Authenticated");
                    DaoFactory factory = new DaoFactory();
                    DaoTransaction transaction = factory.CreateDaoTransaction();
                    ExportType exportType = ExportUtils.GetExportType(format);

                    #region Parameters validation
                    IList<string> errors = new List<string>();
                    // Builds the request from the web context and appends any problem to errors;
                    // an empty list is what allows the data fetch below.
                    RequestPoco request = QueryUtils.GetQuery(factory, transaction, context, ref errors);
                    #endregion

                    IModelResponse modelResponse = null;
                    if (errors.Count == 0)
                    {
                        // Turns the plural stem back into a singular: "entities.xml" arrives as
                        // "entitie" and becomes "entity", then "Entity"; "users.xml" gives "user",
                        // then "User".
                        entity = entity.EndsWith("ie") ? entity.Remove(entity.Length - 2) + "y" : entity;
                        entity = entity.Substring(0, 1).ToUpper() + entity.Substring(1);
                        // Any exception during the fetch, whatever its cause, is logged and
                        // reported as a not-found message instead of propagating.
                        try
                        {
                            request.Entity = entity;
                            modelResponse = ReportingEngine.Old.Reporting.GetDatas(request, transaction);
                        }
                        catch (Exception e)
                        {
                            string error = string.Format("Requested entity -{0}- was not found", entity);
                            Logger.GetLogger(this).Error(error);
                            errors.Add(error);
                        }
                    }

                    // Parse errors and fetch failures both end here, replacing any response with a
                    // list of error messages.
                    if (errors.Count > 0)
                    {
                        modelResponse = new ListErrorResponse();
                        foreach (string error in errors)
                            (modelResponse as ListErrorResponse).Add(new ErrorResponse
                            {
                                Message = error
                            });
                    }

                    object result = null;
                    // A valid response exports only its Data payload, while an error list is
                    // exported whole so that clients get the messages.
                    if (modelResponse is ValidResponse)
                        result = ExportUtils.Export((modelResponse as ValidResponse).Data, exportType);
                    else
                        result = ExportUtils.Export(modelResponse, exportType);


                    response = new MemoryStream(result is string ? Encoding.UTF8.GetBytes(result as string) : result as byte[]);
                    context.OutgoingResponse.ContentType = ExportUtils.GetContentType(exportType);
                    // Closed only on the authenticated path, the only path that created the
                    // transaction.
                    transaction.CloseSession();
                }
                else
                {
                    Logger.GetLogger(this).Warn("Not Authenticated");
                }

                // Added for authenticated and rejected calls alike.
                context.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
                Logger.GetLogger(this).Info("End of using WebService");

            }
            #endregion
            return response;
        }

        
        /// <summary>
        /// Get All Datas of an entity From Plugin
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="plugin"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public Stream GetPluginEntity(string entity, string plugin, string format)
        {
            // Joins the parts as "entity/plugin": "users-crm.xml" gives "users/crm". That string
            // gets no plural stripping in GetEntity, only capitalization, giving "Users/crm".
            entity = string.Format("{0}/{1}", entity, plugin);
            return GetEntity(entity, format);
        }
    }
}
