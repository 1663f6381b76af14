using Serilog;

namespace ServerService
{
    /// <summary>
    /// Holds the logger for report generation.
    /// </summary>
    public class Reports
    {
        private readonly ILogger log;
        public Reports(ILogger log)
        {
            this.log = log;
        }

        /// <summary>
        /// A five-field cron schedule (minute hour day-of-month month day-of-week), each field "*",
        /// a number, a range "a-b", a list "a,b" or a step "*/n". Day 0 or 7 of the week is Sunday.
        /// </summary>
        public class CronSchedule
        {
            private readonly HashSet<int>[] _fields;

            private static readonly (int Min, int Max)[] RANGES = { (0, 59), (0, 23), (1, 31), (1, 12), (0, 7) };

            public CronSchedule(string expression)
            {
                var parts = (expression ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 5)
                    throw new FormatException($"Invalid cron schedule '{expression}'.");
                _fields = parts.Select((p, i) => Parse(p, RANGES[i].Min, RANGES[i].Max)).ToArray();
                if (_fields[4].Contains(7))
                    _fields[4].Add(0);
            }

            private static HashSet<int> Parse(string field, int min, int max)
            {
                var values = new HashSet<int>();
                foreach (var item in field.Split(','))
                {
                    var stepParts = item.Split('/');
                    int step = stepParts.Length > 1 ? int.Parse(stepParts[1]) : 1;
                    int from = min, to = max;
                    if (stepParts[0] != "*")
                    {
                        var range = stepParts[0].Split('-');
                        from = int.Parse(range[0]);
                        to = range.Length > 1 ? int.Parse(range[1]) : (stepParts.Length > 1 ? max : from);
                    }
                    if (from < min || to > max || step < 1)
                        throw new FormatException($"Invalid cron field '{field}'.");
                    for (int v = from; v <= to; v += step)
                        values.Add(v);
                }
                return values;
            }

            private bool Matches(DateTime time) =>
                _fields[0].Contains(time.Minute) && _fields[1].Contains(time.Hour) && _fields[2].Contains(time.Day)
                && _fields[3].Contains(time.Month) && _fields[4].Contains((int)time.DayOfWeek);

            /// <summary>
            /// The first time after the given one (to the minute) that the schedule fires.
            /// </summary>
            public DateTime NextRun(DateTime after)
            {
                var time = new DateTime(after.Year, after.Month, after.Day, after.Hour, after.Minute, 0, after.Kind).AddMinutes(1);
                for (var limit = time.AddYears(5); time < limit; time = time.AddMinutes(1))
                    if (Matches(time))
                        return time;
                return DateTime.MaxValue;
            }

            /// <summary>
            /// The last time at or before the given one (to the minute) that the schedule fired.
            /// </summary>
            public DateTime LastRun(DateTime before)
            {
                var time = new DateTime(before.Year, before.Month, before.Day, before.Hour, before.Minute, 0, before.Kind);
                for (var limit = time.AddYears(-5); time > limit; time = time.AddMinutes(-1))
                    if (Matches(time))
                        return time;
                return DateTime.MinValue;
            }
        }
    }
}
