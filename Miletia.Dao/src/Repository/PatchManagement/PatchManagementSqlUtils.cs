/*
 * Builds raw SQL text for Windows Update history, both as a deduplicated per-window list (a count
 * query and a paged query) and as a multi-day summary counted by result code. Grid filters become
 * a WHERE fragment with "{ALIAS}" placeholders, which the count and page builders rewrite to the
 * alias "s" of the deduplicated set. Sort columns, sort order and filter columns pass through
 * fixed mappings, while groupCondition is concatenated as given. Callers bind :dayStart and
 * :dayEnd, plus :start and :end for paging, :dayN/:dayStartN/:dayEndN for the summary, and the
 * filter parameters.
 */
using System;
using System.Collections.Generic;
using Miletia.Dao.Grids;
using Miletia.Dao.Repository.PatchManagement.Models;
using NHibernate;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Repository.PatchManagement
{
    // Static class containing SQL strings, query builders and filter helpers.
    internal static class PatchManagementSqlUtils
    {
        /// <summary>
        /// These names serve as grid property names and as SQL column names of the "selected" set,
        /// so the sort mapper can return them unchanged.
        /// </summary>
        private const string COL_DATE = "Date";
        private const string COL_MACHINENAME = "MachineName";
        private const string COL_TITLE = "Title";
        private const string COL_KBARTICLE = "KBArticle";
        private const string COL_OPERATION = "Operation";
        private const string COL_RESULTCODE = "ResultCode";
        private const string COL_ERRORCODE = "ErrorCode";

        // Builds the shared CTE prefix used by all WindowsUpdateHistory queries.
        // The prefix ends with the deduped "selected" set and no trailing comma.
        // Callers append optional CTE steps and the final SELECT statement.
        private static string BuildWindowsUpdateHistoryCtes(string groupCondition)
        {
            // ROW_NUMBER partitions by agent and an update key, which is UpdateIdentifier when it
            // is usable and KBArticle otherwise. Within each partition the newest Date ranks
            // first, with the higher Id breaking ties, so rn = 1 keeps one latest entry per update
            // per agent inside [dayStart, dayEnd). Example: entries at 09:00 and 14:00 for the
            // same KB on one agent leave only the 14:00 row. Rows with neither key are dropped
            // before ranking.
            return @"WITH base AS (
              SELECT h.Id, h.Agent_id, h.UpdateIdentifier, h.Title, h.Date, a.MachineName, h.KBArticle, h.Operation, h.ResultCode, h.ErrorCode, h.ErrorMessage,
                ROW_NUMBER() OVER (
                  PARTITION BY h.Agent_id,
                    CASE WHEN h.UpdateIdentifier IS NOT NULL AND h.UpdateIdentifier <> '00000000-0000-0000-0000-000000000000' THEN CAST(h.UpdateIdentifier AS varchar(36)) ELSE h.KBArticle END
                  ORDER BY h.Date DESC, h.Id DESC
                ) rn
              FROM wp_pm_wu_agent_history_entry h
              JOIN wp_agent a ON h.Agent_id = a.Id
              WHERE h.Operation = 1
                AND h.Date >= :dayStart AND h.Date < :dayEnd
                AND (
                  (h.UpdateIdentifier IS NOT NULL AND h.UpdateIdentifier <> '00000000-0000-0000-0000-000000000000')
                  OR (h.KBArticle IS NOT NULL AND h.KBArticle <> '')
                )
                AND " + groupCondition + @"
            ),
            selected AS (
              SELECT Id, Agent_id, UpdateIdentifier, Title, Date, MachineName, KBArticle, Operation, ResultCode, ErrorCode, ErrorMessage FROM base WHERE rn = 1
            )";
        }

        public static string BuildWindowsUpdateHistoryCountSql(string groupCondition, string filterWhereClause = "")
        {
            // filterWhereClause is either empty or starts with "AND" (see BuildFilterWhereClause),
            // so appending it after "WHERE 1=1" is valid either way.
            var extraWhere = filterWhereClause.Replace("{ALIAS}", "s");
            return BuildWindowsUpdateHistoryCtes(groupCondition) + @"
            SELECT COUNT(*) AS C FROM selected s
            WHERE 1=1 " + extraWhere;
        }

        public static string BuildWindowsUpdateHistoryPageSql(string groupCondition, string sortProperty = "Date", string sortOrder = "DESC", string filterWhereClause = "")
        {
            var sortColumn = MapPropertyToSqlColumn(sortProperty);
            // The comparison is case-sensitive, so "asc" falls back to DESC. Only these two
            // literals ever reach the SQL, and the column is limited by MapPropertyToSqlColumn.
            if (sortOrder != "ASC" && sortOrder != "DESC") sortOrder = "DESC";
            var extraWhere = filterWhereClause.Replace("{ALIAS}", "s");
            // Rows are numbered after filtering, with Id ASC as a final tie-break so the order
            // stays stable across pages. :start and :end are inclusive 1-based row numbers; for
            // example, start=21 and end=40 return the second page of 20. The outer ORDER BY is
            // repeated because CTE order does not carry over to the final result.
            return BuildWindowsUpdateHistoryCtes(groupCondition) + @",
            paged AS (
              SELECT s.*, ROW_NUMBER() OVER (ORDER BY s." + sortColumn + " " + sortOrder + @", s.Id ASC) AS RowNum FROM selected s
              WHERE 1=1 " + extraWhere + @"
            )
            SELECT Agent_id AS AgentId, UpdateIdentifier, Title, Date, MachineName, KBArticle, Operation, ResultCode, ErrorCode, ErrorMessage
            FROM paged
            WHERE RowNum BETWEEN :start AND :end
            ORDER BY " + sortColumn + " " + sortOrder + ", Id ASC";
        }

        public static string BuildWindowsUpdateHistorySummarySql(string groupCondition, int days)
        {
            var dayRangeSelects = new List<string>();
            // Emits one SELECT per day with indexed parameters, joined by UNION ALL. For example,
            // days=3 needs :day0..:day2, :dayStart0..:dayStart2 and :dayEnd0..:dayEnd2 to be
            // bound.
            for (int i = 0; i < days; i++)
            {
                dayRangeSelects.Add(string.Format("SELECT :day{0} AS Day, :dayStart{1} AS DayStart, :dayEnd{2} AS DayEnd", i, i, i));
            }

            // Each entry joins the day range that contains its Date. Day is part of the partition,
            // so an update counts at most once per agent per day, using its latest entry. The
            // output has one row per day and result code with its count, and days without entries
            // produce no rows.
            return @"WITH dayRanges AS (" + string.Join(" UNION ALL ", dayRangeSelects) + @"), base AS (
              SELECT h.Agent_id, d.Day, h.ResultCode,
                ROW_NUMBER() OVER (
                  PARTITION BY h.Agent_id,
                    CASE WHEN h.UpdateIdentifier IS NOT NULL AND h.UpdateIdentifier <> '00000000-0000-0000-0000-000000000000' THEN CAST(h.UpdateIdentifier AS varchar(36)) ELSE h.KBArticle END,
                    d.Day
                  ORDER BY h.Date DESC, h.Id DESC
                ) AS rn
              FROM wp_pm_wu_agent_history_entry h
              JOIN wp_agent a ON h.Agent_id = a.Id
              JOIN dayRanges d ON h.Date >= d.DayStart AND h.Date < d.DayEnd
              WHERE h.Operation = 1
                AND (
                  (h.UpdateIdentifier IS NOT NULL AND h.UpdateIdentifier <> '00000000-0000-0000-0000-000000000000')
                  OR (h.KBArticle IS NOT NULL AND h.KBArticle <> '')
                )
                AND " + groupCondition + @"
            ),
            selected AS (
              SELECT Day, ResultCode FROM base WHERE rn = 1
            )
            SELECT Day AS Date, ResultCode, COUNT(*) AS Updates
            FROM selected
            GROUP BY Day, ResultCode
            ORDER BY Day";
        }

        private static string WhereClausePropertyMapper(string property, out NHibernate.Type.IType propertyType)
        {
            // Returns the "{ALIAS}"-qualified column together with the NHibernate type used to
            // bind the filter value. Unknown properties return null with a String type.
            switch (property)
            {
                case COL_DATE:
                    propertyType = NHibernate.NHibernateUtil.DateTime;
                    return "{ALIAS}.Date";
                case COL_MACHINENAME:
                    propertyType = NHibernate.NHibernateUtil.String;
                    return "{ALIAS}.MachineName";
                case COL_TITLE:
                    propertyType = NHibernate.NHibernateUtil.String;
                    return "{ALIAS}.Title";
                case COL_KBARTICLE:
                    propertyType = NHibernate.NHibernateUtil.String;
                    return "{ALIAS}.KBArticle";
                case COL_OPERATION:
                    propertyType = NHibernate.NHibernateUtil.Int32;
                    return "{ALIAS}.Operation";
                case COL_RESULTCODE:
                    propertyType = NHibernate.NHibernateUtil.Int32;
                    return "{ALIAS}.ResultCode";
                case COL_ERRORCODE:
                    propertyType = NHibernate.NHibernateUtil.String;
                    return "{ALIAS}.ErrorCode";
                default:
                    propertyType = NHibernate.NHibernateUtil.String;
                    return null;
            }
        }

        public static string BuildFilterWhereClause(GridFilters filters, out IList<FilterParameter> filterParameters)
        {
            // An empty builder result yields an empty string, so the count and page queries add no
            // condition. Otherwise the fragment gets an "AND" prefix so it can follow "WHERE 1=1".
            var sql = WhereClauseBuilder.Build(filters, WhereClausePropertyMapper, out filterParameters);
            if (string.IsNullOrEmpty(sql)) return string.Empty;
            return "AND " + sql;
        }

        private static string MapPropertyToSqlColumn(string property)
        {
            // Any name outside this list, including null, falls back to Date, so only these fixed
            // column names are ever concatenated into ORDER BY.
            switch (property)
            {
                case COL_DATE: return COL_DATE;
                case COL_MACHINENAME: return COL_MACHINENAME;
                case COL_TITLE: return COL_TITLE;
                case COL_KBARTICLE: return COL_KBARTICLE;
                case COL_OPERATION: return COL_OPERATION;
                case COL_RESULTCODE: return COL_RESULTCODE;
                case COL_ERRORCODE: return COL_ERRORCODE;
                default: return COL_DATE;
            }
        }
    }
}
