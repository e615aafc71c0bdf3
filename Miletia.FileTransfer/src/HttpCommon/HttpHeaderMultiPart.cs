/*
 * Holds one byte range of a file and writes the headers for sending that range as a partial
 * response.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;

namespace Miletia.FileTransfer.HttpCommon
{
	internal class HttpHeaderMultiPart
	{
		public string ContentType { get; private set; }

		public long ContentLength { get; private set; }

		public FileInfo File { get; private set; }

		public string Filename { get; private set; }

		public long StartRange { get; private set; }

		public long EndRange { get; private set; }

		public HttpHeaderMultiPart(FileInfo file, string filename, long startRange, long endRange, string contentType = "multipart/byteranges;")
		{
			ContentType = contentType;
			File = file;
			Filename = filename;
			// Range ends are inclusive, so bytes 0-99 give a length of 100.
			ContentLength = endRange - startRange + 1;
			StartRange = startRange;
			EndRange = endRange;
		}

		public void GenerateHeaders(NameValueCollection headers)
		{
			// The value takes the form bytes start-end/total, e.g. bytes 0-99/2048 for a 2048-byte
			// file.
			var contentRange = $"{"bytes"} {StartRange}-{EndRange}/{File.Length}";
			var strContentLength = ContentLength.ToString(CultureInfo.InvariantCulture);

			headers.Add("Content-Type", "multipart/byteranges;");
			headers.Add("Content-Length", strContentLength);
			headers.Add("Content-Range", contentRange);
			headers.Add("Content-Disposition", string.Format("attachment; filename={0}", Filename));
		}
	}
}
