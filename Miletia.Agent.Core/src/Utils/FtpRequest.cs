using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Miletia.Common.Ftp;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core.Utils
{
    public class FtpRequest : IFtpRequest
    {
        /// <summary>
        /// Shared by every request this instance creates.
        /// </summary>
        private readonly NetworkCredential _networkCredential;
        private readonly string _serverAddress;
        private readonly int _serverPort;

        public FtpRequest(string serverAddress, int serverPort, string login, string password)
        {
            _networkCredential = new NetworkCredential(login, password);
            _serverAddress = serverAddress;
            _serverPort = serverPort;
        }

        /// <summary>
        /// Returns null when the host resolves to no address or no address accepts a connection in
        /// time; callers treat null as a timeout.
        /// </summary>
        public FtpWebResponse GetResponse(FtpWebRequest ftpWebRequest)
        {
            FtpWebResponse ftpWebResponse = null;

            // Addresses are tried in DNS order and each gets the full Timeout, so with the default
            // of 100000 ms two unreachable addresses take about 200 seconds.
            foreach (var address in Dns.GetHostEntry(ftpWebRequest.RequestUri.Host).AddressList)
            {
                var endpoint = new IPEndPoint(address, ftpWebRequest.RequestUri.Port);

                var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                // This socket only probes reachability; it is closed right after connecting, and
                // FtpWebRequest opens its own connection.
                var connectionResult = socket.BeginConnect(endpoint, null, null);

                if (connectionResult.AsyncWaitHandle.WaitOne(ftpWebRequest.Timeout, true))
                {
                    socket.Close();
                    // The real request is sent once, for the first reachable address, and its
                    // exceptions go to the caller.
                    ftpWebResponse = ftpWebRequest.GetResponse() as FtpWebResponse;
                    break;
                }
            }

            return ftpWebResponse;
        }

        /// <summary>
        /// Lists ftpPath and, when findFile is given, reports whether the listing contains that
        /// name.
        /// </summary>
        public IModel TestConnection(string ftpPath, string findFile = null)
        {
            Logger.GetLogger(this).Info("Begin TestConnection()");
            IModel retval;
            FtpWebRequest ftpRequest = null;

            try
            {
                ftpRequest = (FtpWebRequest)WebRequest.Create($"ftp://{_serverAddress}:{_serverPort}/{ftpPath}");
                ftpRequest.Credentials = _networkCredential;
                ftpRequest.Method = WebRequestMethods.Ftp.ListDirectory;

                var response = GetResponse(ftpRequest);

                if (response != null)
                {
                    if (findFile != null)
                    {
                        using (var streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            var result = streamReader.ReadToEnd();

                            // This is a substring match over the whole listing, so findFile
                            // "a.txt" also matches a listed "data.txt".
                            if (result.Contains(findFile))
                            {
                                // Success comes back as an FtpUpdateModel, with the server's
                                // status line as the first message parameter.
                                retval = new FtpUpdateModel
                                {
                                    MessageNumber = 4198401,
                                    Message = "{0} - File {1} is present",
                                    MessageParams = new[] { response.StatusDescription, findFile }
                                };
                            }
                            else
                            {
                                retval = new ModelError
                                {
                                    MessageNumber = 4198402,
                                    Message = "{0} - File {1} is not present",
                                    MessageParams = new[] { response.StatusDescription, findFile }
                                };
                            }
                        }
                    }
                    else
                    {
                        // With no file to look for, reaching the server counts as success, and the
                        // status description becomes the message.
                        retval = new FtpUpdateModel { MessageNumber = -1, Message = response.StatusDescription };
                    }
                }
                else
                {
                    retval = new ModelError { MessageNumber = 4210691, Message = "Timeout" };
                    Logger.GetLogger(this).Error(retval.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error while testing FTP connection", ex);
                // Exceptions, including server refusals raised as WebException, give a ModelError
                // carrying the exception text.
                retval = new ModelError { MessageNumber = -1, Message = ex.Message };
            }
            finally
            {
                // Abort releases the request and its connection on every path.
                ftpRequest?.Abort();
            }

            Logger.GetLogger(this).Info("End TestConnection()");
            return retval;
        }

        /// <summary>
        /// Lists the server's root directory. A failure or timeout yields an empty list, just as an
        /// empty directory does.
        /// </summary>
        public List<string> ListDirectory()
        {
            Logger.GetLogger(this).Info("Begin ListDirectory()");

            var result = new List<string>();
            FtpWebRequest ftpRequest = null;

            try
            {
                ftpRequest = (FtpWebRequest)WebRequest.Create($"ftp://{_serverAddress}:{_serverPort}");
                ftpRequest.Credentials = _networkCredential;
                ftpRequest.Method = WebRequestMethods.Ftp.ListDirectory;

                result = ExecuteCommandFtp(ftpRequest);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error while list FTP directory", ex);
            }
            finally
            {
                ftpRequest?.Abort();
            }

            Logger.GetLogger(this).Info("End ListDirectory()");
            return result;
        }

        /// <summary>
        /// Works like the parameterless overload but lists the given path under the server root.
        /// </summary>
        public List<string> ListDirectory(string path)
        {
            Logger.GetLogger(this).Info("Begin ListDirectory(string path)");

            var result = new List<string>();
            FtpWebRequest ftpRequest = null;

            try
            {
                ftpRequest = (FtpWebRequest)WebRequest.Create($"ftp://{_serverAddress}:{_serverPort}/{path}");
                ftpRequest.Credentials = _networkCredential;
                ftpRequest.Method = WebRequestMethods.Ftp.ListDirectory;

                result = ExecuteCommandFtp(ftpRequest);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error while list FTP directory", ex);
            }
            finally
            {
                ftpRequest?.Abort();
            }

            Logger.GetLogger(this).Info("End ListDirectory(string path)");
            return result;
        }

        /// <summary>
        /// Uploads the local file as path/fileName and returns the completion response, or null
        /// after an exception.
        /// </summary>
        public FtpWebResponse UploadFile(string path, string fileName, string fullPathLocal)
        {
            Logger.GetLogger(this).Info("Begin UploadFile(string path, string file)");

            FtpWebResponse result = null;
            FtpWebRequest ftpRequest = null;

            try
            {
                ftpRequest = (FtpWebRequest)WebRequest.Create($"ftp://{_serverAddress}:{_serverPort}/{path}/{fileName}");
                ftpRequest.Credentials = _networkCredential;
                ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;

                result = UploadFile(ftpRequest, fullPathLocal);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error while uploading file on FTP", ex);
            }
            finally
            {
                ftpRequest?.Abort();
            }

            Logger.GetLogger(this).Info("End UploadFile(string path, string file)");
            return result;
        }

        /// <summary>
        /// The returned stream reads from a still-open response, so the request is not aborted here
        /// and the caller has to dispose the stream.
        /// </summary>
        public Stream DownloadFileToStream(string path, string file, out IModelError modelError)
        {
            Logger.GetLogger(this).Info("Begin DownloadFileToStream(string path, string file)");

            Stream result = null;
            modelError = null;

            try
            {
                var url = $"ftp://{_serverAddress}:{_serverPort}/{path}/{file}";
                Logger.GetLogger(this).Info("Download the file from : {0}", url);

                var ftpRequest = (FtpWebRequest)WebRequest.Create(url);
                ftpRequest.Credentials = _networkCredential;
                ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;

                // modelError is set for timeouts and WebExceptions. Other exceptions land in the
                // catch below and leave both the stream and modelError null.
                result = DownloadFileFromFtp(ftpRequest, out modelError);

                // Only the file-unavailable error carries two parameters, and its second slot
                // receives the requested file name here.
                if (modelError?.MessageParams != null && modelError.MessageParams.Length == 2)
                    modelError.MessageParams[1] = file;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error while downloading file from FTP", ex);
            }

            Logger.GetLogger(this).Info("End DownloadFileToStream(string path, string file)");
            return result;
        }

        /// <summary>
        /// Reads the response body line by line as UTF-8, one list entry per listing line.
        /// </summary>
        private List<string> ExecuteCommandFtp(FtpWebRequest ftpRequest)
        {
            Logger.GetLogger(this).Info("Begin ExecuteCommandFtp()");

            var result = new List<string>();

            try
            {
                using (var response = GetResponse(ftpRequest))
                {
                    if (response != null)
                    {
                        var stream = response.GetResponseStream();

                        if (stream != null)
                        {
                            var reader = new StreamReader(stream, Encoding.UTF8);

                            while (!reader.EndOfStream)
                            {
                                result.Add(reader.ReadLine());
                            }
                        }
                    }
                    else
                    {
                        // A timeout is only logged; the caller still receives an empty list.
                        IModelError modelError = new ModelError { MessageNumber = 4210691, Message = "Timeout" };
                        Logger.GetLogger(this).Error(modelError.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error while executing command FTP", ex);
            }

            Logger.GetLogger(this).Info("End ExecuteCommandFtp()");
            return result;
        }

        private FtpWebResponse UploadFile(FtpWebRequest ftpRequest, string fullPathLocal)
        {
            // Loads the whole file into memory so that ContentLength matches the bytes written.
            var fileContents = File.ReadAllBytes(fullPathLocal);

            ftpRequest.ContentLength = fileContents.Length;

            var requestStream = ftpRequest.GetRequestStream();
            requestStream.Write(fileContents, 0, fileContents.Length);
            // Closing the request stream ends the upload data before the completion response is
            // requested.
            requestStream.Close();

            var response = GetResponse(ftpRequest);

            // The response is closed before it is returned.
            response?.Close();
            if (response == null)
            {
                IModelError modelError = new ModelError { MessageNumber = 4210691, Message = "Timeout" };
                Logger.GetLogger(this).Error(modelError.Message);
            }

            return response;
        }

        /// <summary>
        /// Returns the open response stream on success; otherwise returns null and sets modelError.
        /// </summary>
        private Stream DownloadFileFromFtp(FtpWebRequest ftpRequest, out IModelError modelError)
        {
            Logger.GetLogger(this).Info("Begin DownloadFileFromFtp(FtpWebRequest ftpRequest)");

            modelError = null;
            Stream stream = null;

            try
            {
                var response = GetResponse(ftpRequest);

                if (response != null)
                {
                    stream = response.GetResponseStream();
                }
                else
                {
                    modelError = new ModelError { MessageNumber = 4210691, Message = "Timeout" };
                    Logger.GetLogger(this).Error(modelError.Message);
                }
            }
            catch (WebException wex)
            {
                var response = (FtpWebResponse)wex.Response;

                var status = response?.StatusCode;

                // Reply codes 450 and 550 are reported as a missing file with a blank second
                // parameter. Any other WebException, including one without a response, is reported
                // as a generic connection error.
                if (status == FtpStatusCode.ActionNotTakenFileUnavailableOrBusy || status == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    modelError = new ModelError
                    {
                        MessageNumber = 4210689,
                        Message = "{0} - File {1} doesn't exists on the FTP",
                        MessageParams = new[] { response.StatusDescription, "" }
                    };
                }
                else
                {
                    modelError = new ModelError { MessageNumber = 4210690, Message = "Error during FTP connection" };
                }

                Logger.GetLogger(this).Error(modelError.Message);
            }

            Logger.GetLogger(this).Info("End DownloadFileFromFtp(FtpWebRequest ftpRequest)");
            return stream;
        }
    }
}
