// Replacement for two pieces of WCF hosting that Mono 6.8 lacks (host glue of this web application, not product code):
// its ServiceHostFactory.CreateServiceHost(string, Uri[]), called for every .svc file, throws NotImplementedException,
// and its UriTemplate binds a variable only up to the end of a path segment, so "{entity}s.{format}" never matches.
// The factories build the host from the service type named in the .svc markup; CompoundUriTemplateBehavior selects
// the operation and binds the URI variables from the template's literal parts (GET operations, as the contract has).
using System;
using System.Collections.Specialized;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Compilation;

namespace Miletia.Web.Service.Hosting
{
    public class SoapServiceHostFactory : ServiceHostFactory
    {
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            return CreateServiceHost(BuildManager.GetType(constructorString, true), baseAddresses);
        }
    }

    public class RestServiceHostFactory : SoapServiceHostFactory
    {
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            ServiceHost host = base.CreateServiceHost(serviceType, baseAddresses);
            foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                if (endpoint.Behaviors.Remove<WebHttpBehavior>() != null)
                    endpoint.Behaviors.Add(new CompoundUriTemplateBehavior());
            return host;
        }
    }

    public class CompoundUriTemplateBehavior : WebHttpBehavior
    {
        protected override WebHttpDispatchOperationSelector GetOperationSelector(ServiceEndpoint endpoint)
        {
            return new Selector(endpoint);
        }

        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
        {
            return new RequestFormatter(operation, endpoint, GetQueryStringConverter(operation));
        }

        /// <summary>
        /// Matches the request against "path?name={variable}": each path variable takes the shortest text
        /// (within one segment) that lets the literals around it match; null when the path does not match.
        /// </summary>
        private static UriTemplateMatch Match(OperationDescription operation, Uri baseAddress, Uri candidate)
        {
            WebGetAttribute get = operation.Behaviors.Find<WebGetAttribute>();
            if (get == null || candidate == null)
                return null;
            string[] template = (get.UriTemplate ?? operation.Name).Split(new[] { '?' }, 2);
            string pattern = "^" + Regex.Replace(Regex.Escape(template[0].TrimStart('/')), @"\\\{(\w+)}", "(?<$1>[^/]+?)") + "/?$";
            string path = candidate.AbsolutePath.Substring(Math.Min(candidate.AbsolutePath.Length, baseAddress.AbsolutePath.TrimEnd('/').Length)).TrimStart('/');
            System.Text.RegularExpressions.Match found = Regex.Match(path, pattern, RegexOptions.IgnoreCase);
            if (!found.Success)
                return null;

            UriTemplateMatch match = new UriTemplateMatch { BaseUri = baseAddress, RequestUri = candidate, Template = new UriTemplate(get.UriTemplate ?? operation.Name), Data = operation };
            NameValueCollection query = HttpUtility.ParseQueryString(candidate.Query);
            match.QueryParameters.Add(query);
            foreach (string name in Regex.Matches(template[0], @"\{(\w+)}").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value))
                match.BoundVariables[name.ToUpperInvariant()] = Uri.UnescapeDataString(found.Groups[name].Value);
            if (template.Length > 1)
                foreach (System.Text.RegularExpressions.Match pair in Regex.Matches(template[1], @"([^&=]+)=\{(\w+)}"))
                    match.BoundVariables[pair.Groups[2].Value.ToUpperInvariant()] = query[pair.Groups[1].Value];
            return match;
        }

        private class Selector : WebHttpDispatchOperationSelector
        {
            private readonly ServiceEndpoint endpoint;

            public Selector(ServiceEndpoint endpoint) : base(endpoint)
            {
                this.endpoint = endpoint;
            }

            protected override string SelectOperation(ref Message message, out bool uriMatched)
            {
                HttpRequestMessageProperty request = message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                Uri to = message.Headers.To;
                OperationDescription operation = endpoint.Contract.Operations.FirstOrDefault(o => Match(o, endpoint.Address.Uri, to) != null);
                uriMatched = operation != null;
                return operation != null && request != null && request.Method == "GET" ? operation.Name : string.Empty;
            }
        }

        private class RequestFormatter : IDispatchMessageFormatter
        {
            private readonly OperationDescription operation;
            private readonly ServiceEndpoint endpoint;
            private readonly QueryStringConverter converter;

            public RequestFormatter(OperationDescription operation, ServiceEndpoint endpoint, QueryStringConverter converter)
            {
                this.operation = operation;
                this.endpoint = endpoint;
                this.converter = converter;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                UriTemplateMatch match = Match(operation, endpoint.Address.Uri, message.Headers.To);
                WebOperationContext.Current.IncomingRequest.UriTemplateMatch = match;
                foreach (MessagePartDescription part in operation.Messages[0].Body.Parts)
                {
                    string value = match.BoundVariables[part.Name.ToUpperInvariant()];
                    parameters[part.Index] = value == null ? null : converter.ConvertStringToValue(value, part.Type);
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                throw new NotSupportedException();
            }
        }
    }
}
