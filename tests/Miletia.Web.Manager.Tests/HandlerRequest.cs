using System;
using System.IO;
using System.Web;
using Miletia.Common.Serialization;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// One HTTP request as the ASP.NET host hands it to an IHttpHandler: a POST to
    /// /{handler}.ashx/{command} whose body is the agent's serialized Wrapper, the response kept
    /// in memory.
    /// </summary>
    public sealed class HandlerRequest : HttpWorkerRequest
    {
        // The agents post their Wrapper as encrypted XML under this content type (TransportHttp).
        private const string CONTENT_TYPE = "application/x-www-form-urlencoded";

        private readonly string _file;
        private readonly string _pathInfo;
        private readonly byte[] _body;
        private readonly MemoryStream _response = new MemoryStream();

        public int StatusCode { get; private set; } = 200;

        private HandlerRequest(string file, string pathInfo, byte[] body)
        {
            _file = file;
            _pathInfo = pathInfo;
            _body = body;
        }

        /// <summary>
        /// Posts the wrapper to handler (e.g. new Handler()) under /{file}/{command}; returns the
        /// answer's unwrapped object, null when the handler sent no body.
        /// </summary>
        public static object Send(IHttpHandler handler, string file, string command, Wrapper wrapper, out int statusCode)
        {
            var serializer = Serializer.GetSerializer(CONTENT_TYPE);
            var request = new HandlerRequest("/" + file, "/" + command, serializer.Serialize(wrapper));
            handler.ProcessRequest(new HttpContext(request));
            statusCode = request.StatusCode;
            if (request._response.Length == 0)
            {
                return null;
            }
            var answer = serializer.DeSerialize(new MemoryStream(request._response.ToArray()));
            return answer is Wrapper wrapped ? wrapped.Object : answer;
        }

        public override string GetUriPath() => _file + _pathInfo;
        public override string GetFilePath() => _file;
        public override string GetPathInfo() => _pathInfo;
        public override string GetQueryString() => string.Empty;
        public override string GetRawUrl() => GetUriPath();
        public override string GetHttpVerbName() => "POST";
        public override string GetHttpVersion() => "HTTP/1.0";
        public override string GetRemoteAddress() => "127.0.0.1";
        public override int GetRemotePort() => 40000;
        public override string GetLocalAddress() => "127.0.0.1";
        public override int GetLocalPort() => 80;
        public override string GetAppPath() => "/";
        public override string GetAppPathTranslated() => AppDomain.CurrentDomain.BaseDirectory;
        public override string MapPath(string virtualPath) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('~', '/'));

        public override string GetKnownRequestHeader(int index)
        {
            switch (index)
            {
                case HeaderContentType: return CONTENT_TYPE;
                case HeaderContentLength: return _body.Length.ToString();
                default: return null;
            }
        }

        public override byte[] GetPreloadedEntityBody() => _body;
        public override int GetPreloadedEntityBodyLength() => _body.Length;
        public override int GetTotalEntityBodyLength() => _body.Length;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override void SendStatus(int statusCode, string statusDescription) => StatusCode = statusCode;
        public override void SendKnownResponseHeader(int index, string value) { }
        public override void SendUnknownResponseHeader(string name, string value) { }
        public override void SendResponseFromMemory(byte[] data, int length) => _response.Write(data, 0, length);
        public override void SendResponseFromFile(string filename, long offset, long length) { }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { }
    }
}
