/*
 * Converts a tzdb zone id into a .NET TimeZoneInfo by way of NodaTime. CreateUsingNodaTime reads
 * the zone's intervals over a window of years and records every change of wall offset as a
 * DSTTransition. AnalyzeDSTPattern derives the standard and daylight offsets from those changes.
 * CreateAdjustmentRules then turns each year's changes into one floating-date rule, falling back
 * to a fixed March/October rule when no year yields one. A zone with no changes in the window
 * becomes a fixed-offset zone. DSTInfo carries the derived offsets and transitions between these
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using NodaTime.TimeZones;
using Miletia.Common.Logging;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Represents one change of wall offset. DateTime is the local time before the change, and Year
    /// is taken from that local time.
    /// </summary>
    public class DSTTransition
    {
        public DateTime DateTime { get; set; }
        public TimeSpan OffsetBefore { get; set; }
        public TimeSpan OffsetAfter { get; set; }
        public bool IsToDST { get; set; }
        public int Year { get; set; }
    }

    public class DSTInfo
    {
        public TimeSpan StandardOffset { get; set; }
        public TimeSpan DaylightOffset { get; set; }
        public TimeSpan DaylightDelta { get; set; }
        /// <summary>
        /// CreateAdjustmentRules checks this before it adds the generic rule.
        /// </summary>
        public bool HasDST => Transitions.Any();
        public IList<DSTTransition> Transitions { get; set; } = new List<DSTTransition>();
    }

    public static class TimeZoneInfoUtils
    {
        private static readonly ILogger _logger = Logger.GetLogger("TimeZoneInfoBuilder");

        /// <summary>
        /// A null, empty or blank name gives the machine's local zone. Any other name must be an
        /// exact tzdb id, since the provider's indexer throws for an unknown one.
        /// </summary>
        public static TimeZoneInfo FindTimezone(this string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return TimeZoneInfo.Local;

            // Intentar crear usando DateTimeZoneProviders.Tzdb
            return CreateUsingNodaTime(name);
        }

        /// <summary>
        /// Returns the first id, in the provider's order, that contains name as an ordinal,
        /// case-sensitive substring, or null when none does.
        /// </summary>
        public static string FindTimezoneIdFromCity(string name)
        {
            return DateTimeZoneProviders.Tzdb.Ids.FirstOrDefault(x => x.Contains(name));
        }

        public static bool Exists(string id)
        {
            return DateTimeZoneProviders.Tzdb.Ids.Contains(id);
        }

        private static TimeZoneInfo CreateUsingNodaTime(string name, int yearRange = 10)
        {
            var dateTimeZone = DateTimeZoneProviders.Tzdb[name];
            var zoneId = dateTimeZone.Id;
            var currentYear = DateTime.Now.Year;

            // With current year Y and the default yearRange of 10, the window runs from Y - 1 to Y
            // + 10. AnalyzeDSTPattern also compares the last transition's year against end.
            var start = currentYear - 1;
            var end = currentYear + yearRange;

            var transitions = GetTransitions(dateTimeZone, start, end);

            if (!transitions.Any())
            {
                // Zona sin DST (como UTC) - usar reglas fijas
                return CreateFixedTimeZone(dateTimeZone, zoneId);
            }

            // Analizar patrón de DST
            var dstInfo = AnalyzeDSTPattern(transitions, end);

            // Crear TimeZoneInfo con reglas por año
            return CreateTimeZoneWithDST(zoneId, dstInfo);
        }

        private static TimeZoneInfo CreateFixedTimeZone(DateTimeZone nodaZone, string zoneId)
        {
            // This takes the offset in force now, so any offset change outside the window is not
            // reflected.
            var instant = SystemClock.Instance.GetCurrentInstant();
            var offset = nodaZone.GetUtcOffset(instant);
            var offsetTimeSpan = offset.ToTimeSpan();

            return TimeZoneInfo.CreateCustomTimeZone(
                zoneId,
                offsetTimeSpan,
                GetDisplayName(zoneId) + $" ({FormatOffset(offsetTimeSpan)})",
                GetDisplayName(zoneId) + " Standard Time"
            );
        }

        private static TimeZoneInfo CreateTimeZoneWithDST(string zoneId, DSTInfo dstInfo)
        {
            var rules = CreateAdjustmentRules(dstInfo);

            return TimeZoneInfo.CreateCustomTimeZone(
                zoneId,
                dstInfo.StandardOffset,
                GetDisplayName(zoneId) + " Time",
                GetDisplayName(zoneId) + " Standard Time",
                GetDisplayName(zoneId) + " Daylight Time",
                rules
            );
        }

        /// <summary>
        /// Each interval is compared with the one before it. Intervals that differ only in name, or
        /// in how standard and saving time are split, add nothing while the wall offset stays the
        /// same.
        /// </summary>
        private static IList<DSTTransition> GetTransitions(DateTimeZone nodaZone, int startYear, int endYear)
        {
            var transitions = new List<DSTTransition>();

            var startInstant = Instant.FromUtc(startYear, 1, 1, 0, 0);
            var endInstant = Instant.FromUtc(endYear, 12, 31, 23, 59);

            var intervals = nodaZone.GetZoneIntervals(startInstant, endInstant).ToList();

            for (var i = 1; i < intervals.Count; i++)
            {
                var previousInterval = intervals[i - 1];
                var currentInterval = intervals[i];

                // Solo consideramos cambios del offset de pared
                if (previousInterval.WallOffset != currentInterval.WallOffset)
                {
                    // Hora local antes de la transición, como espera TransitionTime
                    var transitionDate = DateTime.SpecifyKind(
                        currentInterval.Start.ToDateTimeUtc() + previousInterval.WallOffset.ToTimeSpan(),
                        DateTimeKind.Unspecified);
                    // The date is the UTC start of the new interval plus the old wall offset, so
                    // 01:00 UTC after a +01:00 interval gives local 02:00. Year is read from this
                    // local value, so 02:00 UTC on January 1 under a -05:00 offset lands in the
                    // previous year.
                    transitions.Add(new DSTTransition
                    {
                        DateTime = transitionDate,
                        OffsetBefore = previousInterval.WallOffset.ToTimeSpan(),
                        OffsetAfter = currentInterval.WallOffset.ToTimeSpan(),
                        IsToDST = currentInterval.WallOffset > previousInterval.WallOffset,
                        Year = transitionDate.Year
                    });
                }
            }

            return transitions;
        }
        
        private static DSTInfo AnalyzeDSTPattern(IList<DSTTransition> transitions, int endYear)
        {
            if (!transitions.Any()) return new DSTInfo();

            // Encontrar offset estándar: the offset the zone keeps when it stops changing before the
            // window's last year (e.g. DST abolished on summer time), else the lower side of its
            // last change, so a zone that moved to a higher offset is not based on its old one.
            var last = transitions[transitions.Count - 1];
            // A zone alternating between +01:00 and +02:00 whose last change, in the end year,
            // goes from +02:00 to +01:00 gets +01:00. If its last change goes from +01:00 to
            // +02:00 and falls before the end year, +02:00 becomes standard.
            var standardOffset = last.Year < endYear ? last.OffsetAfter.Ticks : Math.Min(last.OffsetBefore.Ticks, last.OffsetAfter.Ticks);

            // Encontrar offset de DST (el máximo)
            var daylightOffset = transitions.Max(t => Math.Max(t.OffsetBefore.Ticks, t.OffsetAfter.Ticks));

            // DaylightDelta is the largest offset seen minus the standard one: +02:00 minus +01:00
            // gives one hour. It is zero when the standard offset is already the largest.
            return new DSTInfo
            {
                StandardOffset = new TimeSpan(standardOffset),
                DaylightOffset = new TimeSpan(daylightOffset),
                DaylightDelta = new TimeSpan(daylightOffset - standardOffset),
                Transitions = transitions
            };
        }

        /// <summary>
        /// Each rule spans January 1 to December 31 of its own year, and rules are added in
        /// ascending year order. This keeps them sorted and non-overlapping, as
        /// CreateCustomTimeZone requires.
        /// </summary>
        private static TimeZoneInfo.AdjustmentRule[] CreateAdjustmentRules(DSTInfo dstInfo)
        {
            var rules = new List<TimeZoneInfo.AdjustmentRule>();

            // Agrupar transiciones por año para crear reglas por año
            var transitionsByYear = dstInfo.Transitions
                .GroupBy(t => t.Year)
                .OrderBy(g => g.Key)
                .ToList();

            foreach (var yearGroup in transitionsByYear)
            {
                var year = yearGroup.Key;
                var yearTransitions = yearGroup.OrderBy(t => t.DateTime).ToList();

                // A year with a single change, such as the year a zone leaves DST for good, gets
                // no rule.
                if (yearTransitions.Count >= 2) // Necesitamos al menos 2 transiciones por año
                {
                    var rule = CreateAdjustmentRule(year, yearTransitions, dstInfo.DaylightDelta);
                    if (rule != null)
                    {
                        rules.Add(rule);
                    }
                }
            }

            // Si no se pudieron crear reglas específicas, crear una regla genérica
            if (!rules.Any() && dstInfo.HasDST)
            {
                // This is reached only when transitions exist but no year produced a rule, for
                // example when every year has just one change.
                rules.Add(CreateGenericDSTRule(dstInfo));
            }

            return rules.ToArray();
        }

        /// <summary>
        /// Takes the year's first change to DST and first change away from DST in date order, and a
        /// year lacking either yields null. Any exception while building the rule is logged and
        /// also yields null, so that year is skipped.
        /// </summary>
        private static TimeZoneInfo.AdjustmentRule CreateAdjustmentRule(int year, IList<DSTTransition> transitions, TimeSpan daylightDelta)
        {
            try
            {
                // Buscar transición a DST (normalmente en primavera)
                var toDSTTransition = transitions.FirstOrDefault(t => t.IsToDST);
                // Buscar transición desde DST (normalmente en otoño)
                var fromDSTTransition = transitions.FirstOrDefault(t => !t.IsToDST);

                if (toDSTTransition == null || fromDSTTransition == null)
                {
                    return null;
                }

                var startTransitionTime = CreateTransitionTime(toDSTTransition.DateTime);
                var endTransitionTime = CreateTransitionTime(fromDSTTransition.DateTime);

                return TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(
                    new DateTime(year, 1, 1),
                    new DateTime(year, 12, 31),
                    daylightDelta,
                    startTransitionTime,
                    endTransitionTime
                );
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while creating rule for year {year}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The time of day is placed on year 1, January 1, and sub-second parts are dropped. A
        /// change at 02:00 on a Sunday that is day 31 of month 3 becomes 02:00 in week 5, which
        /// .NET reads as the last Sunday of March.
        /// </summary>
        private static TimeZoneInfo.TransitionTime CreateTransitionTime(DateTime transitionDateTime)
        {
            var dayOfWeek = transitionDateTime.DayOfWeek;
            var weekOfMonth = GetWeekOfMonth(transitionDateTime);
            var month = transitionDateTime.Month;
            var timeOfDay = transitionDateTime.TimeOfDay;

            return TimeZoneInfo.TransitionTime.CreateFloatingDateRule(
                new DateTime(1, 1, 1, timeOfDay.Hours, timeOfDay.Minutes, timeOfDay.Seconds),
                month,
                weekOfMonth <= 4 ? weekOfMonth : 5, // Week 5 means "last week"
                dayOfWeek
            );
        }

        /// <summary>
        /// Unlike the per-year rules, this single rule covers the current year through fifty years
        /// ahead. Only its DaylightDelta comes from the zone.
        /// </summary>
        private static TimeZoneInfo.AdjustmentRule CreateGenericDSTRule(DSTInfo dstInfo)
        {
            // Regla genérica:
            // Primavera: último domingo de marzo a las 2:00 a.m.
            // Otoño: último domingo de octubre a las 3:00 a.m.
            var currentYear = DateTime.Now.Year;

            var startTransition = TimeZoneInfo.TransitionTime.CreateFloatingDateRule(
                new DateTime(1, 1, 1, 2, 0, 0), // 2:00 AM
                3, // March
                5, // Last week
                DayOfWeek.Sunday
            );

            var endTransition = TimeZoneInfo.TransitionTime.CreateFloatingDateRule(
                new DateTime(1, 1, 1, 3, 0, 0), // 3:00 AM
                10, // October
                5, // Last week
                DayOfWeek.Sunday
            );

            return TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(
                new DateTime(currentYear, 1, 1),
                new DateTime(currentYear + 50, 12, 31), // Válida por más de 50 años
                dstInfo.DaylightDelta,
                startTransition,
                endTransition
            );
        }

        /// <summary>
        /// Day 15 gives ((15 - 1) / 7) + 1 = 3, and days 29 to 31 give 5.
        /// </summary>
        private static int GetWeekOfMonth(DateTime date)
        {
            // Ocurrencia del día de la semana dentro del mes (1-5)
            return Math.Min(((date.Day - 1) / 7) + 1, 5);
        }

        /// <summary>
        /// Takes the second '/' segment, with underscores turned into spaces. "America/New_York"
        /// gives "New York", "America/Argentina/Buenos_Aires" gives "Argentina", and an id without
        /// '/', such as "UTC", is used whole.
        /// </summary>
        private static string GetDisplayName(string zoneId)
        {
            var parts = zoneId.Split('/');
            return parts.Length >= 2 ? parts[1].Replace("_", " ") : zoneId.Replace("_", " ");
        }

        /// <summary>
        /// Negative offsets are formatted from their absolute value with a leading sign. -03:30
        /// gives "UTC-03:30", +05:00 gives "UTC+05:00", and zero gives "UTC".
        /// </summary>
        private static string FormatOffset(TimeSpan offset)
        {
            if (offset == TimeSpan.Zero)
                return "UTC";

            var sign = offset < TimeSpan.Zero ? "-" : "+";
            var absOffset = offset.Duration();

            if (absOffset.Minutes == 0)
                return $"UTC{sign}{absOffset.Hours:D2}:00";
            else
                return $"UTC{sign}{absOffset.Hours:D2}:{absOffset.Minutes:D2}";
        }
    }
}
