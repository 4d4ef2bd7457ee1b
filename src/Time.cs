/*
 * Static date helpers that read the clock through Now and UtcNow, move dates by calendar periods,
 * parse bare times or full date strings into local or UTC values, convert between zones, and map
 * DateTime to Unix epoch numbers and to TimeSpans counted from DateTime.MinValue. Parse and
 * ParseToUtc share one regex for bare times, which are placed on today's date; other strings fall
 * back to DateTime.TryParse. The parse helpers report failure as DateTime.MinValue or null rather
 * than by throwing.
 */
using System;
using System.Linq;
using System.Globalization;

namespace templates
{
    public static class Time
    {
        // позволяем глобально настроить формат конвертации
        public static CultureInfo CultureProvider = CultureInfo.InvariantCulture; //Так как в уже выпущенном софте все на InvariantCulture, то оставим так

        /// <summary>
        /// Parse builds today's date from this property and ParseToUtc from UtcNow, so both read
        /// the clock only through these two.
        /// </summary>
        public static DateTime Now { get => DateTime.Now; }

        public static DateTime UtcNow { get => DateTime.UtcNow; }

        /// <summary>
        /// Fractions are handled per period: Tick truncates to long, Week keeps them (0.5 gives 3.5
        /// days), and Month, Quarter, HalfYear and Year cast count to int before multiplying, so
        /// Quarter with 1.5 moves 3 months; an unknown period returns from unchanged.
        /// </summary>
        public static DateTime Shift(TimePeriods period, double count, DateTime from)
        {
            switch (period)
            {
                case TimePeriods.Tick: { return from.AddTicks((long)count); }
                case TimePeriods.Millisecond: { return from.AddMilliseconds(count); }
                case TimePeriods.Second: { return from.AddSeconds(count); }
                case TimePeriods.Minute: { return from.AddMinutes(count); }
                case TimePeriods.Hour: { return from.AddHours(count); }
                case TimePeriods.Day: { return from.AddDays(count); }
                case TimePeriods.Week: { return from.AddDays(count * 7); }
                case TimePeriods.Month: { return from.AddMonths((int)count); }
                case TimePeriods.Quarter: { return from.AddMonths((int)count * 3); }
                case TimePeriods.HalfYear: { return from.AddMonths((int)count * 6); }
                case TimePeriods.Year: { return from.AddYears((int)count); }
                default: { return from; }
            }
        }

        /// <summary>
        /// Exact parse with CultureProvider; any failure yields DateTime.MinValue, so callers must
        /// test for that value rather than catch.
        /// </summary>
        public static DateTime Parse(string time, string format)
        {
            try
            {
                return DateTime.ParseExact(time, format, CultureProvider);
            }
            catch (System.Exception)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// SpecifyKind relabels the value as UTC without moving the clock, so the conversion always
        /// starts from UTC whatever Kind came in; LocalToUtc does the same from local.
        /// </summary>
        public static DateTime UtcTolocal(DateTime time)
        {
            return DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime();
        }

        public static DateTime LocalToUtc(DateTime time)
        {
            return DateTime.SpecifyKind(time, DateTimeKind.Local).ToUniversalTime();
        }


        /// <summary>
        /// Two-digit hours with optional minutes and seconds and optional colons: 23, 2330 and
        /// 23:30:15 all match, while a one-digit hour such as 9:30 fails and falls through to
        /// TryParse.
        /// </summary>
        static System.Text.RegularExpressions.Regex timeReg = new System.Text.RegularExpressions.Regex(@"^(\d{2}):?(\d{2})?:?(\d{2})?$");
        public static DateTime? Parse(string timestr)
        {
            if (string.IsNullOrWhiteSpace(timestr))
            {
                return null;
            }

            var m = timeReg.Match(timestr);

            if (m.Success) //2330 - для тех случаев, когда в стуктуре минут
            {
                // Parts are added rather than set, so out-of-range values roll over: 2390 gives 23
                // h plus 90 min, which is 00:30 tomorrow.
                var date = Now.Date;
                date = date.AddHours(short.Parse(m.Groups[1].Value));
                if (m.Groups[2].Success)
                {   //минуты
                    date = date.AddMinutes(short.Parse(m.Groups[2].Value));
                }
                if (m.Groups[3].Success)
                    date = date.AddSeconds(short.Parse(m.Groups[3].Value));
                return date;
            }

            DateTime dtResult;
            // Anything else is parsed with the current culture, not CultureProvider.
            if (DateTime.TryParse(timestr, out dtResult))
            {
                return dtResult;
            }

            return null;
        }//Parse

        /// <summary>
        /// Bare times are read as wall-clock time in localZone on localZone's today, then converted
        /// to UTC; for a zone at UTC+3, 0930 gives 06:30 UTC of that day.
        /// </summary>
        public static DateTime? ParseToUtc(string timestr, TimeZoneInfo localZone)
        {
            if (string.IsNullOrWhiteSpace(timestr))
            {
                return null;
            }

            var m = timeReg.Match(timestr); // прогнозируемоя дата должна быть в Utc

            if (m.Success) //2330 - для тех случаев, когда в стуктуре минут
            {
                // Today is taken in localZone rather than from UtcNow, so near midnight the date
                // used can differ from UtcNow.Date.
                var date = Convert(UtcNow, TimeZoneInfo.Utc, localZone);
                date = date.Date;
                date = date.AddHours(short.Parse(m.Groups[1].Value));
                if (m.Groups[2].Success)
                {   //минуты
                    date = date.AddMinutes(short.Parse(m.Groups[2].Value));
                }
                if (m.Groups[3].Success)
                    date = date.AddSeconds(short.Parse(m.Groups[3].Value));
                return Convert(date, localZone, TimeZoneInfo.Utc);
            }

            DateTime dtResult;            
            if (DateTime.TryParse(timestr, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out dtResult))
            {
                // A full date string without a zone is treated as localZone time; one with a UTC
                // marker or an offset is already turned to UTC by TryParse.
                return dtResult.Kind == DateTimeKind.Utc ? dtResult : Convert(dtResult,  localZone, TimeZoneInfo.Utc) ;
            }

            // Neither the bare-time pattern nor TryParse accepted the text.
            return null;
        }//ParseToUtc

        /// <summary>
        /// The source zone comes from time.Kind; TimeZoneInfo.ConvertTime treats Unspecified as
        /// local.
        /// </summary>
        public static DateTime Convert(DateTime time, TimeZoneInfo destZone)
        {
            return TimeZoneInfo.ConvertTime(time, destZone);
        }

        /// <summary>
        /// time.Kind must agree with sourceZone (Utc with UTC, Local with the local zone),
        /// otherwise ConvertTime throws.
        /// </summary>
        public static DateTime Convert(DateTime time, TimeZoneInfo sourceZone, TimeZoneInfo destZone)
        {
            return TimeZoneInfo.ConvertTime(time, sourceZone, destZone);
        }

        public static DateTime StartWeek(this DateTime dt)
        {
            // Weeks start on Monday: Monday gives 0, and Sunday (DayOfWeek 0) gives (7 - 1) % 7 =
            // 6, so Sunday steps back six days.
            var t = (7 + ((int)dt.DayOfWeek - 1)) % 7; //нахождение начала недели
            return dt.AddDays(-1 * t).Date;
        }

        public static DateTime StartMonth(this DateTime dt)
        {
            // Drops the time of day, and the result has Kind Unspecified whatever came in.
            return new DateTime(dt.Year, dt.Month, 1);
        }

        public static DateTime Floor(this DateTime date, TimeSpan span)
        {
            // Integer division on ticks: 10:47 with a 15-minute span gives 10:45; the result has
            // Kind Unspecified, and a zero span throws DivideByZeroException.
            return new DateTime((date.Ticks / span.Ticks) * span.Ticks);
        }

        public static long ToEpoch(this DateTime time)
        {
            // DateTimeOffset takes its offset from Kind: Utc uses zero, while Local and
            // Unspecified use the machine's local offset.
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }

        public static long ToEpochMs(this DateTime time)
        {
            return new DateTimeOffset(time).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Null gives MinValue; the result holds UTC clock time with Kind Unspecified.
        /// </summary>
        public static DateTime FromEpoch(long? seconds)
        {
            if (!seconds.HasValue)
            {
                return DateTime.MinValue;
            }
            return DateTimeOffset.FromUnixTimeSeconds(seconds.Value).DateTime;
        }

        /// <summary>
        /// Same as FromEpoch but reads the value as milliseconds.
        /// </summary>
        public static DateTime FromEpochMs(long? seconds)
        {
            if (!seconds.HasValue)
            {
                return DateTime.MinValue;
            }
            return DateTimeOffset.FromUnixTimeMilliseconds(seconds.Value).DateTime;
        }

        /// <summary>
        /// Blank or non-numeric text gives null, but a number outside the range FromUnixTimeSeconds
        /// accepts still throws.
        /// </summary>
        public static DateTime? FromEpoch(string epoch)
        {
            if (string.IsNullOrWhiteSpace(epoch))
            {
                return null;
            }
            long val;
            if (!long.TryParse(epoch, out val))
            {
                return null;
            }
            return DateTimeOffset.FromUnixTimeSeconds(val).DateTime;
        }

        /// <summary>
        /// The ticks since MinValue as a span; FromSpan adds them back, restoring the clock value
        /// but not the Kind.
        /// </summary>
        public static TimeSpan ToSpan(DateTime time)
        {
            return time - DateTime.MinValue;
        }

        /// <summary>
        /// Null passes through as null in this overload and in the nullable FromSpan.
        /// </summary>
        public static TimeSpan? ToSpan(DateTime? time)
        {
            if (time.HasValue)
            {
                return ToSpan(time.Value);
            }
            return null;
        }

        public static DateTime FromSpan(TimeSpan span)
        {
            return DateTime.MinValue + span;
        }

        public static DateTime? FromSpan(TimeSpan? span)
        {
            if (span.HasValue)
            {
                return FromSpan(span.Value);
            }
            return null;
        }

    }//Time
}
