using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using Miletia.Dao.Repository.WebManager;
using Miletia.FileTransfer.Download;
using Xunit;

namespace Miletia.FileTransfer.Tests
{
    /// <summary>
    /// The manager side of a chunked download: the requested range of a stored file is served.
    /// </summary>
    public class DownloadProviderTests
    {
        [Fact]
        public void ARequestedRangeIsServedWithItsHeadersAndThumbprint()
        {
            var path = Path.GetTempFileName();
            var content = Enumerable.Range(0, 10000).Select(i => (byte)(i * 3)).ToArray();
            File.WriteAllBytes(path, content);
            DaoManagerConfiguration.SetConfig("FileTransfer.Direct.Global.Speed.DownloadLimit", "0");
            var response = new RecordingResponse();

            new DownloadProvider().DownloadFile(response, new FileInfo(path), "package.bin", 1000, 2999);
            File.Delete(path);

            var range = content.Skip(1000).Take(2000).ToArray();
            Assert.Equal(206, response.StatusCode);
            Assert.Equal("bytes 1000-2999/10000", response.Headers["Content-Range"]);
            Assert.Equal("attachment; filename=package.bin", response.Headers["Content-Disposition"]);
            Assert.Equal(range, response.Body.ToArray());
            var sha256 = string.Concat(SHA256.Create().ComputeHash(range).Select(x => x.ToString("x2")));
            Assert.Equal(sha256, response.Headers["X-Download-WP-Thumbprint"]);
        }

        private class RecordingResponse : HttpResponseBase
        {
            public MemoryStream Body { get; } = new MemoryStream();

            public override NameValueCollection Headers { get; } = new NameValueCollection();

            public override Stream OutputStream => Body;

            public override bool IsClientConnected => true;

            public override int StatusCode { get; set; }
        }
    }
}
