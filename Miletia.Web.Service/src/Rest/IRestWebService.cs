/*
 * Declares the REST contract that WCF serves over HTTP GET. Each operation maps a URL template
 * onto its parameters and returns a raw stream, so the implementation picks the body bytes and
 * content type itself. The segment after the dot selects the export format. The plugin form
 * differs from the plain entity form only by a hyphen that separates entity and plugin.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;

using Miletia.Manager.Common.Models;
using Miletia.Manager.Common.Models.WebService;

using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.WebService;
using System;

namespace Miletia.Web.Service.Rest
{
    /// <summary>
    /// Rest Service Definition interface
    /// </summary>
    [ServiceContract(Namespace = "http://www.vendor.example/ws", Name = "RestWebService")]
    public interface IRestWebService
    {
        /// <summary>
        /// Matches paths such as export.xml?template=Sales, where the template name comes from the
        /// query string and the format from the path.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "export.{format}?template={templateName}")]
        Stream GetDatasFromTemplate(string templateName,string format);
        /// <summary>
        /// Get All of given entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "{entity}s.{format}")]
        Stream GetEntity(string entity, string format);

        /// <summary>
        /// Get All of given entity for a plugin
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="plugin"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "{entity}-{plugin}.{format}")]
        Stream GetPluginEntity(string entity,string plugin, string format);
    }
}
