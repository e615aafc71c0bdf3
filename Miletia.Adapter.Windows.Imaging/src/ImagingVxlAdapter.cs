/*
 * Defines an imaging adapter that keeps the executor it is given and checks an FTP server before
 * imaging work. CheckFtp lists the directory at the model's FTP address and looks for an entry
 * matching the image name. It turns FTP status codes and other exceptions into a ModelError
 * through its out parameter. Its result is true only when no error was recorded.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Imaging;
using Miletia.Common.Communication;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Imaging;
using Miletia.Common.Utils;

// ReSharper disable once CheckNamespace
namespace Miletia.Adapter.Windows.Imaging
{
    [Guid("9364F4E4-F71C-46D5-B98A-A8221D198F1D")]
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
    public partial class ImagingVxlAdapter : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        /// <summary>
        /// Set once by the constructor and read-only from outside the class.
        /// </summary>
        public IExecutor AgentService { get; private set; }

        private readonly string IMAGING_PARTITION = @"D:\";
        private readonly string UPLOAD_FILENAME = @"upload.txt";
        private readonly string UPDATES_FILENAME = @"updates.txt";
        private readonly string COMPNAME_PATH = @"C:\Windows\System32\CompName.exe";
        private readonly string SETDIM_PATH = @"C:\Windows\System32\SetDim.bat";
        /// <summary>
        /// A bare line feed, unlike Environment.NewLine, which is a carriage return plus line feed
        /// on Windows.
        /// </summary>
        private readonly string NEWLINE_UNIX = "\n";

        public ImagingVxlAdapter(IExecutor agentService)
        {
            this.AgentService = agentService;
        }

        /// <summary>
        /// Reports availability unconditionally; no platform or file check is made here.
        /// </summary>
        public bool IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// Check if FTP url is good / Check if image already exists
        /// </summary>
        /// <param name="model">Model</param>
        /// <param name="testBackupExist">Execute test backup or no</param>
        /// <param name="modelError">ModelError</param>
        /// <returns>FALSE if FTP security version is not correct</returns>
        private bool CheckFtp(ImagingVxlModel model, bool testBackupExist, out ModelError modelError)
        {
            // Starts as null, so a listing that ends without a problem makes the final check
            // return true.
            modelError = null;

            try
            {
                var ftpUrl = $"ftp://{model.FtpUrl}:{model.FtpPort}{model.Path}";

                var request = (FtpWebRequest)WebRequest.Create(ftpUrl);
                request.Credentials = new NetworkCredential(model.FtpLogin, model.FtpPassword);
                request.Method = WebRequestMethods.Ftp.ListDirectory;

                Logger.GetLogger(this).Info("Try to connect to ftp server : {0}", ftpUrl);
                // GetResponse throws a WebException when the server rejects the request; the catch
                // blocks below handle it.
                var responseStream = ((FtpWebResponse)request.GetResponse()).GetResponseStream();
                if (responseStream != null)
                {
                    var sr = new System.IO.StreamReader(responseStream, true);

                    while (!sr.EndOfStream)
                    {
                        var token = sr.ReadLine();
                        // Listing entries are compared against the image name with a "0" prefix,
                        // so ImageName "pc1" matches "0pc1". A match is an error only when
                        // testBackupExist is false; when it is true, the loop reads to the end and
                        // sets nothing.
                        if (token != null && token.Equals($"0{model.ImageName}") && !testBackupExist)
                        {
                            modelError = new ModelError()
                            {
                                MessageNumber = 17829893,
                                Message = "A backup with same name already exists on the FTP server, backup aborted"
                            };
                            // The first duplicate is enough, so reading stops here.
                            break;
                        }
                    }
                }
                else
                {
                    Logger.GetLogger(this).Error("Result stream is null : nothing to get from FTP");
                    modelError = new ModelError()
                    {
                        MessageNumber = 17829897,
                        Message = "Error during FTP connection",
                        MessageParams = new[] { "Nothing to get from FTP" }
                    };
                }
            }
            catch (WebException ex) when (ex.Response is FtpWebResponse)
            {
                var response = (FtpWebResponse)ex.Response;
                Logger.GetLogger(this).Error("Error during FTP connection : {0}", response.StatusCode);
                Logger.GetLogger(this).Error("Exception : {0}", ex.Message);
                switch (response.StatusCode)
                {
                    case FtpStatusCode.ActionNotTakenFileUnavailableOrBusy:
                    case FtpStatusCode.ActionNotTakenFileUnavailable:
                        // A missing path is an error only when the backup is expected to exist;
                        // when creating a new backup, modelError stays null and the method returns
                        // true.
                        if (testBackupExist)
                        {
                            modelError = new ModelError()
                            {
                                MessageNumber = 17829894,
                                Message = "Backup is not available"
                            };
                        }
                        break;
                    // The server refused the login and password.
                    case FtpStatusCode.NotLoggedIn:
                        modelError = new ModelError()
                        {
                            MessageNumber = 17829904,
                            Message = "Bad authentication"
                        };
                        break;
                    // Every other FTP status is reported under the generic connection error
                    // number, carrying the exception message.
                    default:
                        modelError = new ModelError()
                        {
                            MessageNumber = 17829897,
                            Message = "Error during FTP connection : {0}",
                            MessageParams = new[] { ex.Message }
                        };
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("An exception was occured during FTP connection");
                Logger.GetLogger(this).Error(ex);
                // This also catches any WebException without an FTP response, because the filter
                // above lets it through; it uses the same generic error number.
                modelError = new ModelError()
                {
                    MessageNumber = 17829897,
                    Message = "Error during FTP connection : {0}",
                    MessageParams = new[] { ex.Message }
                };
            }

            return modelError == null;
        }
    }
}
