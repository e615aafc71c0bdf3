/*
 * Searches for Windows Updates on a dedicated worker thread and gives the caller a blocking call
 * with a timeout. SearchUpdates attaches temporary handlers to SearchCompleted and to the worker's
 * lifecycle events, starts the worker with the search criterion, and waits on a local reset event
 * that ThreadCompleted sets. Search runs the blocking IUpdateSearcher.Search, logs the result
 * code, and raises SearchCompleted with the found updates. After the wait, the handlers are
 * detached and the call either aborts the worker on timeout, throws the recorded failure, or
 * returns the collection.
 */
using Miletia.Common.Logging;
using Miletia.Common.PatchManagement;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Common.ThreadUtils;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using WUApiLib;

namespace Miletia.PatchManagement
{
    [ExcludeFromCodeCoverage]
    internal class WindowsUpdateSearcher
    {
        /// <summary>
        /// Error code used when the worker ends without reporting success and without an exception.
        /// </summary>
        private const uint GetUpdateResultFailedCode = 50331670u;
        /// <summary>
        /// Error code used when the search exceeds the caller's timeout.
        /// </summary>
        private const uint SearchingTimeoutCode = 50331671u;

        private readonly IUpdateSearcher _updateSearcher;
        private readonly ILogger _logger;
        private readonly ThreadX<string> _searchThread;

        internal event SearchCompleteHandler SearchCompleted;

        /// <summary>
        /// includeSupersededUpdates sets the searcher's IncludePotentiallySupersededUpdates. The
        /// worker thread is created once here and reused by every SearchUpdates call.
        /// </summary>
        public WindowsUpdateSearcher(UpdateSession session, bool includeSupersededUpdates = false)
        {
            _logger = Logger.GetLogger(this);
            _updateSearcher = session.CreateUpdateSearcher();
            _updateSearcher.IncludePotentiallySupersededUpdates = includeSupersededUpdates;
            _searchThread = ThreadManager.CreateThread<string>(Search, "WindowsUpdate_Searcher", true);
        }

        private void Search(string criterion)
        {
            ISearchResult searchResult = _updateSearcher.Search(criterion);
            switch (searchResult.ResultCode)
            {
                case OperationResultCode.Succeeded:
                    _logger.Info("Searching updates succeed");
                    break;

                case OperationResultCode.SucceededWithErrors:
                    _logger.Warn("Searching updates succeed with errors");
                    break;

                case OperationResultCode.Failed:
                    _logger.Error("Searching updates failed");
                    break;

                case OperationResultCode.Aborted:
                    _logger.Warn("Searching updates has been aborted");
                    break;

                default:
                    _logger.Warn($"Not implemented state : {searchResult.ResultCode}");
                    break;
            }

            // Updates are passed on whatever the result code is; SearchUpdates decides success
            // from the thread events, not from this code.
            SearchCompleted?.Invoke(searchResult.Updates);
        }

        public IUpdateCollection SearchUpdates(string criterion, TimeSpan timeout)
        {
            IUpdateCollection result = null;
            bool succeeded = false;
            Exception reason = null;
            var mre = new ManualResetEvent(false);

            // Each handler only writes a local captured by its closure, and onCompleted releases
            // the wait below.
            SearchCompleteHandler onSearchCompleted = (updates) => { result = updates; };
            ThreadEventHandler onSucceeded = (thread) => { succeeded = true; };
            ThreadErrorEventHandler onError = (thread, exception) => { reason = exception; };
            ThreadEventHandler onCompleted = (thread) => { mre.Set(); };

            SearchCompleted += onSearchCompleted;
            _searchThread.ThreadSucceeded += onSucceeded;
            _searchThread.ThreadFailed += onError;
            _searchThread.ThreadInterrupted += onError;
            _searchThread.ThreadAborted += onError;
            _searchThread.ThreadCompleted += onCompleted;

            // Logs the allowed duration and the local wall-clock time at which the search will be
            // cut off.
            _logger.Info($"The current searching of Windows Updates is allowed during {timeout:g}, run it until {DateTime.Now.Add(timeout):G}.");

            _searchThread.Start(criterion, false);
            // WaitOne returns false if ThreadCompleted is not raised within the timeout.
            bool timedOut = (mre.WaitOne(timeout) == false);

            // Handlers are removed before the outcome is examined, so a search that finishes after
            // a timeout no longer writes this call's locals or signals its event.
            SearchCompleted -= onSearchCompleted;
            _searchThread.ThreadSucceeded -= onSucceeded;
            _searchThread.ThreadFailed -= onError;
            _searchThread.ThreadInterrupted -= onError;
            _searchThread.ThreadAborted -= onError;
            _searchThread.ThreadCompleted -= onCompleted;

            if (timedOut)
            {
                // The worker is given ten seconds to abort. The timeout is reported in minutes as
                // text, so a 90-second timeout appears as "1.5".
                _searchThread.Abort(TimeSpan.FromSeconds(10));
                throw new PatchManagementException(SearchingTimeoutCode, new object[] { $"{timeout.TotalMinutes}" }, null);
            }
            else if (succeeded == false)
            {
                // Rethrows the exception reported by a failed, interrupted or aborted worker, or,
                // if none was reported, raises a generic failure code.
                throw reason ?? new PatchManagementException(GetUpdateResultFailedCode, (Exception)null);
            }
            else
            {
                return result;
            }
        }
    }
}
