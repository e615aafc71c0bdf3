/*
 * Implements the SOAP operations, which return a ModelResponse wrapper instead of a raw stream.
 * GetDatas stores the caller's request model under its name and then runs it through the reporting
 * engine, all inside one DAO transaction. GetDatasFromTemplate runs a named template directly. In
 * both cases the result is exported in the chosen format, XML by default, into the Data of a valid
 * response, and the content type is forced to UTF-8 XML.
 */
using Miletia.Dao;
using Miletia.Dao.Adapter.WebService;
using Miletia.Dao.Repository.WebService;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Utils;
using Miletia.ReportingEngine.Old;
using Miletia.Web.Service.Soap;
using Miletia.Web.Service.Rest;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using Miletia.Manager.PluginsEngine;
using Miletia.Common.Logging;
using Miletia.ReportingEngine;

using ExportType = Miletia.Manager.Common.Models.WebService.ExportType;

namespace Miletia.Web.Service.Soap
{
    /// <summary>
    /// SOAP Customer Service - Business Layer
    /// </summary>
    [ServiceBehavior(Namespace = "http://www.vendor.example/ws")]
    public class SoapWebService : ISoapWebService
    {
        /// <summary>
        /// RestRedirectionModule lower-cases this path and leaves any request containing it
        /// unrewritten.
        /// </summary>
        public const string Service = "Soap/SoapWebService.svc";
        private const string ContentType = "text/xml; charset=utf-8";

        #region ISoapWebService Membres
        public ModelResponse GetDatas(RequestModel requestModel,ExportType exportType = ExportType.XML)
        {
            ModelResponse response = null;
            WebOperationContext context = WebOperationContext.Current;
            // Without an operation context no work is done and null is returned.
            if (context != null)
            {
                DaoFactory factory = new DaoFactory();
                DaoTransaction transaction = factory.CreateDaoTransaction();

                DaoRequest dRequest = factory.CreateDaoRequest(transaction);
                // Requests are found by name, so the name acts as the key for create versus
                // update.
                RequestPoco request = dRequest.Get(requestModel.Name);
                // True when no request is stored under the name, or when the caller set
                // UpdateIfExist; an existing request without that flag is saved with false.
                bool isModification = request == null || requestModel.UpdateIfExist;
                // The model's Id is no data member, so a SOAP caller never sends it: the stored
                // request keeps its own, or the save of this transaction fails and closes the
                // session the read below runs in.
                if (request != null)
                    requestModel.Id = request.Id;

                // Copies the incoming model onto the stored entity; request is passed by ref, so
                // the adapter may supply one when none was found.
                new WebServiceAdapter().LoadRequest(requestModel, ref request);

                dRequest.SaveOrUpdateRequest(request, isModification);

                IList<string> errors = new List<string>();
                // Runs in the same transaction as the save, so the report reads the request just
                // stored.
                IModelResponse data = ReportingEngine.Old.Reporting.GetDatas(request, transaction);

                // When the engine returns null, the response is a ListErrorResponse that holds one
                // entry per item in errors.
                if (data != null && errors.Count == 0)
                    response = new ValidResponse { Data = ExportUtils.Export(data, exportType) };
                else
                {
                    response = new ListErrorResponse();
                    foreach (string error in errors)
                        (response as ListErrorResponse).Add(new ErrorResponse
                        {
                            Message = error
                        });
                }
                //Specifying xml file; else string is put in CDATA (Problem with SOAP UI and other)

                context.OutgoingResponse.ContentType = ContentType;
                // Closed only after the export, because the session backs both the save and the
                // report read.
                transaction.CloseSession();
            }
            return response;
        }

        public ModelResponse GetDatasFromTemplate(string templateName,ExportType exportType = ExportType.XML)
        {
            ModelResponse response = null;
            WebOperationContext context = WebOperationContext.Current;
            if (context != null)
            {
                IList<string> errors = new List<string>();
                // Takes only the template name, so this path opens no DAO transaction.
                IModelResponse data = ReportingEngine.Old.Reporting.GetDatasFromTemplate(templateName);

                if (data != null && errors.Count == 0)
                    response = new ValidResponse { Data = ExportUtils.Export(data, exportType) };
                else
                {
                    response = new ListErrorResponse();
                    foreach (string error in errors)
                        (response as ListErrorResponse).Add(new ErrorResponse
                        {
                            Message = error
                        });
                }
                //Specifying xml file; else string is put in CDATA (Problem with SOAP UI and other)

                context.OutgoingResponse.ContentType = ContentType;
            }
            return response;
        }

        #endregion
    }
}
