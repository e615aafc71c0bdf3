/*
 * FTP client contract. It can test a connection, optionally looking for a file, list directories,
 * and upload a local file. It can also download a remote file as a stream, reporting problems
 * through an error-model out parameter.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using Miletia.Common.Models;

namespace Miletia.Common.FTP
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
