using System.ServiceModel;
using System.ServiceModel.Web;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Web.Service.Soap
{
    /// <summary>
    /// SOAP Web Service Definition interface
    /// </summary>
    [ServiceContract(Namespace = "http://www.vendor.example/ws")]
    public interface ISoapWebService
    {
        /// <summary>
        /// Get All Datas from a set of criteria
        /// </summary>
        /// <param name="criteriaModel">Query</param>
        /// <param name="exportType"></param>
        /// <returns>JSON/XM Object</returns>
        [OperationContract]
        [return: MessageParameter(Name = "ModelResponse")]
        ModelResponse GetDatas(RequestModel criteriaModel,ExportType exportType);

        /// <summary>
        /// Gel All Datas From a pre Make template
        /// </summary>
        /// <param name="templateName"></param>
        /// <param name="exportType"></param>
        /// <returns></returns>
        [OperationContract]
        [return: MessageParameter(Name = "ModelResponse")]
        ModelResponse GetDatasFromTemplate(string templateName,ExportType exportType);
    }
}
