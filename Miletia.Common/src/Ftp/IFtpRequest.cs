/*
 * FTP operations: testing a connection and optionally looking for a file, listing directories,
 * uploading a local file, and downloading to a stream with errors returned through an out
 * IModelError.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using Miletia.Common.Models;

namespace Miletia.Common.Ftp
{
    public interface IFtpRequest
    {
        IModel TestConnection(string ftpPath, string findFile = null);

        List<string> ListDirectory();
        List<string> ListDirectory(string path);

        FtpWebResponse UploadFile(string path, string file, string fullPathLocal);

        Stream DownloadFileToStream(string path, string file, out IModelError modelError);
    }
}
