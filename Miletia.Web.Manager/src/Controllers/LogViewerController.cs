namespace Miletia.Web.Manager.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;

    using Miletia.Controllers.Web.Common;
    using Miletia.LogViewerEngine;
    using Miletia.Manager.Common;
    using Miletia.Manager.Common.Domain.WebManager;

    /// <summary>
    /// The controller of the log viewer.
    /// </summary>
    public class LogViewerController : WebController
    {
        /// <summary>
        /// Gets the panel.
        /// </summary>
        /// <returns>An action result.</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult PanelLogViewer()
        {
            return PartialView();
        }

        /// <summary>
        /// Gets the manager items view.
        /// </summary>
        /// <returns>An action result.</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult Manager()
        {
            return PartialView();
        }

        /// <summary>
        /// Gets the database view.
        /// </summary>
        /// <returns>An action result.</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult Database()
        {
            return PartialView();
        }

        /// <summary>
        /// Gets a filtered list of logs from a log viewer.
        /// </summary>
        /// <param name="logViewerManager">The logviewer manager.</param>
        /// <param name="filters">The filters.</param>
        /// <returns>The logs.</returns>
        private IList<LogEvent> GetLogs(LogViewerManager logViewerManager, object filters)
        {
            // A null result from the log viewer skips all filtering, and the list built at the end
            // is then empty.
            IEnumerable<LogEvent> logs = logViewerManager.GetLogEvents();

            if (logs != null)
            {
                    // Null entries are dropped once, up front, so the filters below can read Level
                    // and Message without null checks.
                    logs = new List<LogEvent>(logs.Where(x => x != null));

                    JsonFilter jsonFilter = JsonFilter.GetJsonFilter(filters);

                    if (jsonFilter != null)
                    {
                        foreach (JsonFilter.JsonValueFilter filter in jsonFilter.rules)
                        {
                            switch (filter.field)
                            {
                                case "Level":
                                    LogLevel level;
                                    // If the text does not parse, level keeps the enum's default
                                    // value and the filter still applies, matching only events at
                                    // that level.
                                    Enum.TryParse(filter.data, true, out level);

                                    // Materialized with ToArray on each rule so the lambda sees
                                    // the value for this rule; rules combine as AND.
                                    logs = logs.Where(x => x.Level == level).ToArray();
                                    break;
                                case "Message":
                                    // Contains is case-sensitive and ordinal, so "error" does not
                                    // match "Error"; events with a null message never match.
                                    logs =
                                        logs.Where(x => x.Message != null && x.Message.Contains(filter.data))
                                            .ToArray();
                                    break;
                            }
                        }
                    }
            }

            // Copies into a new list so callers get a count and can page without re-running the
            // filters.
            return new List<LogEvent>(logs ?? Enumerable.Empty<LogEvent>());
        }

        /// <summary>
        /// Gets the manager log list, used for refreshing the grid.
        /// </summary>
        /// <param name="propvalues">The propvalues.</param>
        /// <param name="page">The page.</param>
        /// <param name="rows">The rows.</param>
        /// <param name="sidx">The sidx.</param>
        /// <param name="sord">The sord.</param>
        /// <param name="_search">The _search.</param>
        /// <param name="filters">The filters.</param>
        /// <returns>An action result.</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult GetLogsManager(object propvalues, int page, int rows, string sidx, string sord, bool _search, object filters)
        {
            // The sort arguments and the search flag are accepted for the grid's request shape but
            // not used; order is whatever the log viewer returns.
            LogViewerManager logViewerManager = LogViewerManager.Get(LogType.Manager);

            IList<LogEvent> logs = GetLogs(logViewerManager, filters);

            var records = logs.Count;
            // Page count rounds up: 45 records at 20 rows gives 2.25, so 3 pages; rows of 0 gives
            // infinity in floating point before the cast.
            var total = (int)System.Math.Ceiling(records / (float)rows);

            // Page is 1-based: page 3 with 20 rows skips 40 and takes up to 20; a page past the
            // end yields an empty list.
            logs = logs.Skip(rows * (page - 1)).Take(rows).ToList();

            // Total is reported as at least 1 so the grid shows "page 1 of 1" when nothing
            // matches.
            var jsonData = new JsonGrid
                               {
                                   rows = logs,
                                   total = total == 0 ? 1 : total,
                                   page = page.ToString(),
                                   records = records.ToString()
                               };

            // Sent as JSON even though the action only accepts POST; AllowGet has no effect on
            // which verbs reach it.
            return Json(jsonData, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets the database log list, used for refreshing the grid.
        /// </summary>
        /// <param name="propvalues">The propvalues.</param>
        /// <param name="page">The page.</param>
        /// <param name="rows">The rows.</param>
        /// <param name="sidx">The sidx.</param>
        /// <param name="sord">The sord.</param>
        /// <param name="_search">The _search.</param>
        /// <param name="filters">The filters.</param>
        /// <returns>An action result.</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult GetLogsDatabase(object propvalues, int page, int rows, string sidx, string sord, bool _search, object filters)
        {
            // Same filtering and paging as the manager grid, read from the database log source
            // instead.
            LogViewerManager logViewerManager = LogViewerManager.Get(LogType.Database);

            IList<LogEvent> logs = GetLogs(logViewerManager, filters);

            var records = logs.Count;
            // Same rounding as the manager grid: 1 record at 20 rows gives 1 page, 0 records gives
            // 0 before the minimum below.
            var total = (int)System.Math.Ceiling(records / (float)rows);

            logs = logs.Skip(rows * (page - 1)).Take(rows).ToList();

            var jsonData = new JsonGrid
                               {
                                   rows = logs,
                                   total = total == 0 ? 1 : total,
                                   page = page.ToString(),
                                   records = records.ToString()
                               };

            return Json(jsonData, JsonRequestBehavior.AllowGet);
        }
    }
}
