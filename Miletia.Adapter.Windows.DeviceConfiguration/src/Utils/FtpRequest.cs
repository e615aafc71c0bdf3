using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Miletia.Common.Ftp;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceConfiguration;

namespace Miletia.Adapter.Windows.DeviceConfiguration.Utils
{
    public class FtpRequest : IFtpRequest
    {
        /// <summary>
        /// One credential object is reused for every request this instance creates; it is set once
        /// here and never replaced.
        /// </summary>
        private readonly NetworkCredential networkCredential;
        private readonly string serverAddress;
        private readonly int serverPort;

        /// <summary>
        /// Nothing is validated here; a bad host or port only shows up when a method builds its URI
        /// or connects, and each method catches that failure itself.
        /// </summary>
        public FtpRequest(string _serverAddress, int _serverPort, string _login, string _password)
        {
            networkCredential = new NetworkCredential(_login, _password);
            serverAddress = _serverAddress;
            serverPort = _serverPort;
        }

        /// <summary>
        ///     Description:  Test the connection to the FTP
        ///     Parametr(s):  ftpPath, findFile
        ///     Return value: IModel
        /// </summary>
        public IModel TestConnection(string ftpPath, string findFile = null)
        {
            Logger.GetLogger(this).Debug("Begin TestConnection()");
            IModel model = null;
            FtpWebRequest ftpRequest = null;
            try
            {
                ftpRequest = (FtpWebRequest)WebRequest.Create(string.Format("ftp://{0}:{1}/{2}", serverAddress, serverPort, ftpPath));
                ftpRequest.Credentials = networkCredential;
                ftpRequest.Method = WebRequestMethods.Ftp.ListDirectory;

                FtpWebResponse response = (FtpWebResponse)ftpRequest.GetResponse();
                if (response != null)
                {
                    if (findFile != null)
                    {
                        using (var streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            // The whole listing is searched as one string, so the match is a
                            // substring test: findFile "a.xml" is also reported present when only
                            // "data.xml" exists.
                            if (streamReader.ReadToEnd().Contains(findFile))
                            {
                                model = new FtpUpdateModel
                                {
                                    MessageNumber = 4198401,
                                    Message = "{0} - File {1} is present",
                                    MessageParams = new string[] { response.StatusDescription, findFile }
                                };
                            }
                            else
                            {
                                // Both branches pass the server status text as the first parameter
                                // and findFile as the second, filling the {0} and {1} placeholders
                                // of the message.
                                model = new ModelError
                                {
                                    MessageNumber = 4198402,
                                    Message = "{0} - File {1} is not present",
                                    MessageParams = new string[] { response.StatusDescription, findFile }
                                };
                            }
                        }
                    }
                    else
                    {
                        // When findFile is null, a successful listing answers an FtpUpdateModel
                        // with number -1 and the server status text; failures land in the catch.
                        model = new FtpUpdateModel
                        {
                            MessageNumber = -1,
                            Message = response.StatusDescription
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
                // Any failure, such as a refused login, an unknown path or a malformed URI, yields
                // a ModelError numbered -1 that carries the exception text, so errors reach the
                // caller as this model.
                model = new ModelError
                {
                    MessageNumber = -1,
                    Message = ex.Message
                };
            }
            finally
            {
                // Abort ends the request and releases its connection whether the method succeeded
                // or not; by this point the listing has already been read.
                if (ftpRequest != null)
                    ftpRequest.Abort();
            }

            Logger.GetLogger(this).Debug("End TestConnection()");
            return model;
        }

        /// <summary>
        ///     Description:  Get the list of repertory on the root of the FTP
        ///     Parametr(s):  -
        ///     Return value: List<string>
        /// </summary>
        public List<string> ListDirectory()
        {
            Logger.GetLogger(this).Debug("Begin ListDirectory()");
            List<string> result = new List<string>();

            FtpWebRequest ftpRequest = null;

            try
            {
                ftpRequest = (FtpWebRequest)WebRequest.Create(
                                                string.Format("ftp://{0}:{1}",
                                                serverAddress,
                                                serverPort));

                ftpRequest.Credentials = networkCredential;
                ftpRequest.Method = WebRequestMethods.Ftp.ListDirectory;
                // ExecuteCommandFtp catches its own errors, so a failed listing arrives here as an
                // empty list rather than an exception. This catch only sees failures from building
                // the request, such as a malformed URI.
                result = ExecuteCommandFtp(ftpRequest);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
            finally
            {
                if (ftpRequest != null)
                    ftpRequest.Abort();
            }
            Logger.GetLogger(this).Debug("End ListDirectory()");
            return result;
        }

        /// <summary>
        ///     Description:  Get the list of repertory or files in a directory
        ///     Parametr(s):  path
        ///     Return value: List<string>
        /// </summary>
        public List<string> ListDirectory(string path)
        {
            Logger.GetLogger(this).Debug("Begin ListDirectory(string path)");
            List<string> result = new List<string>();
            FtpWebRequest ftpRequest = null;

            try
            {
                ftpRequest = (FtpWebRequest)WebRequest.Create(
                                                string.Format("ftp://{0}:{1}/{2}",
                                                serverAddress,
                                                serverPort,
                                                path));
                ftpRequest.Credentials = networkCredential;
                ftpRequest.Method = WebRequestMethods.Ftp.ListDirectory;
                // As with the root listing, an empty result means either an empty directory or a
                // failure; the return value alone does not tell them apart.
                result = ExecuteCommandFtp(ftpRequest);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
            finally
            {
                if (ftpRequest != null)
                    ftpRequest.Abort();
            }            
            Logger.GetLogger(this).Debug("End ListDirectory(string path)");
            return result;
        }

        /// <summary>
        ///     Description:  Upload a file in a specified directory
        ///     Parametr(s):  path, fileName, fullPathLocal
        ///     Return value: FtpWebResponse
        /// </summary>
        public FtpWebResponse UploadFile(string path, string fileName, string fullPathLocal)
        {
            Logger.GetLogger(this).Debug("Begin UploadFile(string path, string file)");
            FtpWebResponse ftpWebResponse = null;
            FtpWebRequest ftpRequest = null;

            try
            {
                ftpRequest = (FtpWebRequest)WebRequest.Create(
                                string.Format("ftp://{0}:{1}/{2}/{3}",
                                serverAddress,
                                serverPort,
                                path,
                                fileName));

                ftpRequest.Credentials = networkCredential;
                ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
                // UploadFileToFtp has no catch of its own, so a missing local file or a rejected
                // upload surfaces here, and the method then returns null instead of a response.
                ftpWebResponse = UploadFileToFtp(ftpRequest, fullPathLocal);
            }
            catch (Exception ex)
            {                
                Logger.GetLogger(this).Error(ex);
            }
            finally
            {
                if (ftpRequest != null)
                    ftpRequest.Abort();
            }
            Logger.GetLogger(this).Debug("End UploadFile(string path, string file)");
            return ftpWebResponse;
        }

        /// <summary>
        ///     Description:  Download a file from a specified directory to a stream
        ///     Parametr(s):  path, file & out error message
        ///     Return value: Stream
        /// </summary>
        public Stream DownloadFileToStream(string path, string file, out IModelError modelError)
        {
            Logger.GetLogger(this).Debug("Begin DownloadFileToStream(string path, string file)");
            Stream stream = null;
            modelError = null;
            FtpWebRequest ftpRequest = null;
            // There is no finally Abort in this method: the returned stream is still the open
            // response stream, and aborting the request would end it before the caller reads it.
            try
            {
                ftpRequest = (FtpWebRequest)WebRequest.Create(
                                string.Format("ftp://{0}:{1}/{2}/{3}",
                                serverAddress,
                                serverPort,                                
                                path,
                                file));

                ftpRequest.Credentials = networkCredential;
                ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;

                // DownloadFileFromFtp catches only WebException. Any other exception skips to the
                // catch below, leaving both the stream and modelError null.
                stream = DownloadFileFromFtp(ftpRequest, out modelError);

                // Only the file-not-found error carries two parameters, and the helper leaves its
                // second slot empty because it has no file name. That slot is filled with file
                // here so {1} in the message names the file.
                if (modelError != null && modelError.MessageParams != null && modelError.MessageParams.Length == 2)
                {
                    modelError.MessageParams[1] = file;
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
            Logger.GetLogger(this).Debug("End DownloadFileToStream(string path, string file)");
            return stream;
        }

        /// <summary>
        ///     Description:  Execute the differend command like upload, download, list ...
        ///     Parametr(s):  FtpWebRequest
        ///     Return value: List<string>
        /// </summary>
        private List<string> ExecuteCommandFtp(FtpWebRequest ftpRequest)
        {
            Logger.GetLogger(this).Debug("Begin ExecuteCommandFtp()");
            // Shared by both ListDirectory overloads; it expects the request's method and
            // credentials to be set already.
            List<string> result = new List<string>();            
            try
            {
                // The using block disposes the response once the listing has been read, which also
                // closes the stream the reader wraps.
                using (var response = (FtpWebResponse)ftpRequest.GetResponse())
                {
                    if (response != null)
                    {
                        Stream responseStream = response.GetResponseStream();
                        if (responseStream != null)
                        {
                            // Each line of the reply, decoded as UTF-8, becomes one list entry;
                            // for a directory listing that is one name per line, in the order the
                            // server sent them.
                            StreamReader reader = new StreamReader(responseStream, Encoding.UTF8);

                            while (!reader.EndOfStream)
                            {
                                result.Add(reader.ReadLine());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed here, so callers get whatever lines were read before the
                // failure, or an empty list.
                Logger.GetLogger(this).Error(ex);
            }
            Logger.GetLogger(this).Debug("End ExecuteCommandFtp()");
            return result;
        }

        /// <summary>
        ///     Description:  Upload a file in a specified directory
        ///     Parametr(s):  FtpWebRequest, fullPathLocal
        ///     Return value: FtpWebResponse
        /// </summary>
        private FtpWebResponse UploadFileToFtp(FtpWebRequest ftpRequest, string fullPathLocal)
        {
            // The local file is read as raw bytes, so it is sent as an exact byte copy.
            byte[] fileContents = File.ReadAllBytes(fullPathLocal);
            // ContentLength is the byte count, not the character count. Example:
            // "é" is one character but two bytes.
            ftpRequest.ContentLength = fileContents.Length;

            // Closing the request stream ends the data transfer; GetResponse is called only
            // afterwards, to read the server's reply to the finished upload.
            Stream requestStream = ftpRequest.GetRequestStream();
            requestStream.Write(fileContents, 0, fileContents.Length);
            requestStream.Close();

            FtpWebResponse ftpWebResponse = (FtpWebResponse)ftpRequest.GetResponse();
            // The response is closed before it is returned, so the caller receives an already
            // closed response object.
            if (ftpWebResponse != null)
                ftpWebResponse.Close();

            return ftpWebResponse;
        }

        /// <summary>
        ///     Description:  Download a file in a specified directory to a stream
        ///     Parametr(s):  FtpWebRequest, out IModelError
        ///     Return value: Stream
        /// </summary>
        private Stream DownloadFileFromFtp(FtpWebRequest ftpRequest, out IModelError modelError)
        {
            Logger.GetLogger(this).Debug("Begin DownloadFileFromFtp(FtpWebRequest ftpRequest)");
            modelError = null;
            Stream stream = null;
            try
            {                
                // Only the response stream goes back to the caller; the response object itself is
                // not kept.
                stream = ((FtpWebResponse)ftpRequest.GetResponse()).GetResponseStream();
            }
            catch (WebException ex)
            {
                FtpWebResponse response = ex.Response as FtpWebResponse;
                // Status 450 (file busy or unavailable) and 550 (file unavailable) count as a
                // missing file. Any other WebException, including one with no FTP response such as
                // a failed connection, gets the generic error.
                if (response != null &&
                    (response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailableOrBusy ||
                    response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable))
                {
                    modelError = new ModelError
                    {
                        MessageNumber = 4210689,
                        Message = "{0} - File {1} doesn't exists on the FTP",
                        MessageParams = new string[] { response.StatusDescription, "" }
                    };
                }
                else
                {
                    modelError = new ModelError
                    {
                        MessageNumber = 4210690,
                        Message = "Error during FTP connection"
                    };
                }
                // Only the message template is logged, without its parameters.
                Logger.GetLogger(this).Error(modelError.Message);
            }
            Logger.GetLogger(this).Debug("End DownloadFileFromFtp(FtpWebRequest ftpRequest)");
            return stream;
        }
    }
}
