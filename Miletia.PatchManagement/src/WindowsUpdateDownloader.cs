/*
 * Downloads a single Windows Update synchronously on top of the asynchronous WUApiLib download
 * API. DownloadUpdate starts a download job, passing this object as both the progress and
 * completion callback and a delegate that captures exceptions as the job state. It then blocks on
 * a reset event until the completion callback sets it or a day passes. The completion callback
 * ends the job, logs its result code, and converts the result's HRESULT into an exception that it
 * hands back through that delegate. The progress callback only logs.
 */
using Miletia.Common;
using Miletia.Common.Logging;
using Miletia.Common.PatchManagement;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Common.Utils;

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using WUApiLib;

namespace Miletia.PatchManagement
{
    [ExcludeFromCodeCoverage]
    public class WindowsUpdateDownloader : IDownloadProgressChangedCallback, IDownloadCompletedCallback
    {
        /// <summary>
        /// Error code reported by the PatchManagementException raised when the download wait times
        /// out.
        /// </summary>
        private const uint DownloadTimeoutCode = 50331683u;

        /// <summary>
        /// Runs from the start of DownloadUpdate until the completion callback stops it; the
        /// callbacks log it.
        /// </summary>
        private readonly Stopwatch _elapsedTime;
        /// <summary>
        /// Hand-off between the completion callback's thread and the caller blocked in
        /// DownloadUpdate.
        /// </summary>
        private readonly ManualResetEvent _wuapiResetEvent;
        private readonly UpdateDownloader _updateDownloader;
        private readonly ILogger _logger;

        public WindowsUpdateDownloader()
        {
            _logger = Logger.GetLogger(this);
            _elapsedTime = new Stopwatch();
            _wuapiResetEvent = new ManualResetEvent(false);
            // ClientApplicationID identifies this application to the Windows Update agent.
            _updateDownloader = new UpdateDownloader { ClientApplicationID = OemConfiguration.ApplicationName };
        }

        /// <summary>
        /// Progress callback raised by the download job; it only writes progress figures to the
        /// debug log.
        /// </summary>
        void IDownloadProgressChangedCallback.Invoke(IDownloadJob downloadJob, IDownloadProgressChangedCallbackArgs callbackArgs)
        {
            Utils.SetThreadName("WindowsUpdate_DownloadProcessing_Worker");

            _logger.Debug($"Elapsed time: {_elapsedTime.Elapsed}");

            switch (callbackArgs.Progress.CurrentUpdateDownloadPhase)
            {
                case DownloadPhase.dphInitializing:
                    break;
                case DownloadPhase.dphDownloading:
                    break;
                case DownloadPhase.dphVerifying:
                    break;
            }

            _logger.Debug($"Current update index: {callbackArgs.Progress.CurrentUpdateIndex}");
            _logger.Debug($"Current update download phase: {callbackArgs.Progress.CurrentUpdateDownloadPhase}");
            _logger.Debug($"Current update bytes downloaded: {callbackArgs.Progress.CurrentUpdateBytesDownloaded}");
            _logger.Debug($"Current update bytes to download: {callbackArgs.Progress.CurrentUpdateBytesToDownload}");
            _logger.Debug($"Current update percent complete: {callbackArgs.Progress.CurrentUpdatePercentComplete}");
            _logger.Debug($"Total bytes downloaded: {callbackArgs.Progress.TotalBytesDownloaded}");
            _logger.Debug($"Total bytes to download: {callbackArgs.Progress.TotalBytesToDownload}");
            _logger.Debug($"Total percent complete: {callbackArgs.Progress.PercentComplete}");
        }

        void IDownloadCompletedCallback.Invoke(IDownloadJob downloadJob, IDownloadCompletedCallbackArgs callbackArgs)
        {
            Utils.SetThreadName("WindowsUpdate_DownloadComplete_Worker");

            // Acts only once the job reports completion; if it never does, DownloadUpdate waits
            // until its timeout.
            if (downloadJob.IsCompleted)
            {
                _elapsedTime.Stop();
                try
                {
                    // EndDownload ends the asynchronous job and returns its result, which is
                    // inspected below.
                    IDownloadResult result = _updateDownloader.EndDownload(downloadJob);
                    switch (result.ResultCode)
                    {
                        case OperationResultCode.Succeeded:
                            _logger.Info("Downloading update succeed");
                            break;

                        case OperationResultCode.SucceededWithErrors:
                            _logger.Warn("Downloading update succeed with errors");
                            break;

                        case OperationResultCode.Failed:
                            _logger.Error("Downloading update failed");
                            break;

                        case OperationResultCode.Aborted:
                            _logger.Warn("Downloading update has been aborted");
                            break;

                        default:
                            _logger.Debug($"Not implemented state : {result.ResultCode}");
                            break;
                    }

                    // A result HRESULT that maps to no exception counts as success. Otherwise the
                    // exception goes to the delegate stored as the job state, so the waiting
                    // caller can rethrow it on its own thread.
                    var exception = Utils.GetExceptionFromHResult(result.HResult);
                    if (exception != null)
                    {
                        var handler = downloadJob.AsyncState as Action<Exception>;

                        if (handler != null)
                            handler(exception);

                        // This throw reaches whatever invoked the callback, not DownloadUpdate;
                        // the caller learns of the failure only through the handler above.
                        throw exception;
                    }
                }
                finally
                {
                    _logger.Info($"Elapsed time: {_elapsedTime.Elapsed}");

                    // Set in finally so the waiting caller wakes even when EndDownload throws or
                    // an error is rethrown.
                    _wuapiResetEvent.Set();
                }
            }
        }

        internal void DownloadUpdate(IUpdate update)
        {
            // Replaces the whole collection so each call downloads exactly this one update.
            _updateDownloader.Updates = new UpdateCollection { update };
            _elapsedTime.Start();

            Exception handledException = null;
            // The closure carries an exception from the callback thread back to this method.
            Action<Exception> handler = (exception) => { handledException = exception; };

            // Passing this object as both callbacks routes progress and completion to the Invoke
            // methods above; the handler becomes the job's AsyncState.
            IDownloadJob job = _updateDownloader.BeginDownload(this, this, handler);
            // WaitOne returns false when the one-day limit passes without the completion callback
            // signalling.
            bool timedOut = (_wuapiResetEvent.WaitOne(TimeSpan.FromDays(1)) == false);  // A timout of 1 day should be enough to download any update
            // The job is aborted only after a timeout, but it is cleaned up whenever one was
            // created.
            if (timedOut && job != null)
            {
                job.RequestAbort();
            }
            if (job != null)
            {
                job.CleanUp();
            }

            if (timedOut)
            {
                // A timeout is reported with the update's ID and title as message arguments.
                throw new PatchManagementException(DownloadTimeoutCode, new object[] { update.Identity.UpdateID, update.Title }, null);
            }
            else if (handledException != null)
            {
                // Rethrows the failure that the completion callback captured, so it surfaces on
                // the caller's thread.
                throw handledException;
            }
        }
    }
}
