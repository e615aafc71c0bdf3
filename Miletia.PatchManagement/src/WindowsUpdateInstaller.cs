/*
 * Installs a single Windows Update synchronously on top of the asynchronous WUApiLib installation
 * API. It follows the same pattern as the downloader: InstallUpdate starts a job with this object
 * as both callbacks and an exception-capturing delegate as state, then blocks on a reset event.
 * The completion callback ends the job, logs the outcome, reports any HRESULT error through the
 * delegate and signals the event. The wait is limited to one hour, after which the job is aborted
 * and a timeout exception is thrown.
 */
using Miletia.Common;
using Miletia.Common.Logging;
using Miletia.Common.PatchManagement;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Common.Utils;

using System;
using System.Diagnostics;
using System.Threading;
using WUApiLib;

namespace Miletia.PatchManagement
{
    public class WindowsUpdateInstaller : IInstallationProgressChangedCallback, IInstallationCompletedCallback
    {
        /// <summary>
        /// Error code reported by the PatchManagementException raised when the installation wait
        /// times out.
        /// </summary>
        private const uint InstallationTimeoutCode = 50331684u;

        private readonly Stopwatch _elapsedTime;
        /// <summary>
        /// Signalled by the completion callback to release the caller waiting in InstallUpdate.
        /// </summary>
        private readonly ManualResetEvent _wuapiResetEvent;
        private readonly UpdateInstaller _updateInstaller;
        private readonly ILogger _logger;

        public WindowsUpdateInstaller()
        {
            _logger = Logger.GetLogger(this);
            _elapsedTime = new Stopwatch();
            _wuapiResetEvent = new ManualResetEvent(false);
            // ClientApplicationID identifies this application to the Windows Update agent.
            _updateInstaller = new UpdateInstaller { ClientApplicationID = OemConfiguration.ApplicationName };
        }

        /// <summary>
        /// Progress callback raised by the installation job; it only logs the figures.
        /// </summary>
        void IInstallationProgressChangedCallback.Invoke(IInstallationJob installationJob, IInstallationProgressChangedCallbackArgs callbackArgs)
        {
            Utils.SetThreadName("WindowsUpdate_InstallProcessing_Worker");

            _logger.Debug($"Elapsed time: {_elapsedTime.Elapsed}");
            _logger.Debug($"Current update index: {callbackArgs.Progress.CurrentUpdateIndex}");
            _logger.Debug($"Current update percent complete: {callbackArgs.Progress.CurrentUpdatePercentComplete}");
            _logger.Debug($"Total percent complete: {callbackArgs.Progress.PercentComplete}");
        }

        void IInstallationCompletedCallback.Invoke(IInstallationJob installationJob, IInstallationCompletedCallbackArgs callbackArgs)
        {
            Utils.SetThreadName("WindowsUpdate_InstallationComplete_Worker");

            // Does nothing until the job reports completion, so InstallUpdate keeps waiting until
            // then or until the timeout.
            if (installationJob.IsCompleted)
            {
                _elapsedTime.Stop();
                try
                {
                    IInstallationResult result = _updateInstaller.EndInstall(installationJob);
                    switch (result.ResultCode)
                    {
                        case OperationResultCode.Succeeded:
                            _logger.Info("Installing updates succeed");
                            break;

                        case OperationResultCode.SucceededWithErrors:
                            _logger.Warn("Installing updates succeed with errors");
                            break;

                        case OperationResultCode.Failed:
                            _logger.Error("Installing updates failed");
                            break;

                        case OperationResultCode.Aborted:
                            _logger.Warn("Installing updates has been aborted");
                            break;

                        default:
                            _logger.Debug($"Not implemented state : {result.ResultCode}");
                            break;
                    }

                    // A non-null exception means the installation failed; it is handed to the
                    // delegate stored as job state, which records it for InstallUpdate.
                    var exception = Utils.GetExceptionFromHResult(result.HResult);
                    if (exception != null)
                    {
                        var handler = installationJob.AsyncState as Action<Exception>;

                        if (handler != null)
                            handler(exception);

                        // This throw goes to the callback's invoker, not to InstallUpdate; the
                        // caller sees the error only through the handler.
                        throw exception;
                    }
                }
                finally
                {
                    _logger.Info($"Elapsed time: {_elapsedTime.Elapsed}");

                    // Set in finally so InstallUpdate wakes even when ending the job or reporting
                    // the error throws.
                    _wuapiResetEvent.Set();
                }
            }
        }

        public void InstallUpdate(IUpdate update)
        {
            // Each call installs exactly this one update, replacing any earlier collection.
            _updateInstaller.Updates = new UpdateCollection { update };
            _elapsedTime.Start();

            Exception handledException = null;
            Action<Exception> handler = (exception) => { handledException = exception; };

            // This object receives both the progress and completion callbacks; the handler is read
            // back as the job's AsyncState.
            IInstallationJob job = _updateInstaller.BeginInstall(this, this, handler);
            // One hour is allowed for installation; WaitOne returns false if the event is not set
            // in time.
            bool timedOut = (_wuapiResetEvent.WaitOne(TimeSpan.FromHours(1)) == false);
            // The job is aborted only on timeout and is always cleaned up when it exists.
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
                // The timeout error carries the update's ID and title as message arguments.
                throw new PatchManagementException(InstallationTimeoutCode, new object[] { update.Identity.UpdateID, update.Title }, null);
            }
            else if (handledException != null)
            {
                // Rethrows the error captured by the completion callback on the caller's thread.
                throw handledException;
            }
        }
    }
}
