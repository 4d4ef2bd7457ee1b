/*
 * Checks the library's static helpers: date shifting, parsing and epoch conversion on Time and
 * DateTime, rounding decimals at a digit position, cutting strings, reading numbers and hex,
 * exception traces, and taking two monitors at once. Each test class builds its inputs inline and
 * shares no state with the others. The number-reading tests set the current thread's culture
 * before parsing, because the readers take a separator and otherwise fall back to the regional
 * format. The monitor tests hold a lock on a second thread and use events to fix the order of
 * steps between the two threads.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace templates.Tests
{
    public class TimeTests
    {
        /// <summary>
        /// Seven fraction digits show whole ticks, so a shift of 10 ticks shows up as 0.0000010
        /// seconds.
        /// </summary>
        const string Full = "yyyy-MM-dd HH:mm:ss.fffffff";
        /// <summary>
        /// The start is noon, so the half-day and half-week cases below land exactly on midnight.
        /// </summary>
        static readonly DateTime From = new DateTime(2024, 1, 15, 12, 0, 0);

        /// <summary>
        /// Counts up to Week keep their fraction: Day 1.5 adds 36 hours to reach 2024-01-17 00:00,
        /// and Week 0.5 adds three and a half days to reach 2024-01-19 00:00. From Month up, only
        /// the whole part of the count is used, so Month, Quarter, HalfYear and Year with 1.9 move
        /// the date by one, three, six and twelve months.
        /// </summary>
        [Theory]
        [InlineData(TimePeriods.Tick, 10, "2024-01-15 12:00:00.0000010")]
        [InlineData(TimePeriods.Millisecond, 1.5, "2024-01-15 12:00:00.0015000")]
        [InlineData(TimePeriods.Second, 1.5, "2024-01-15 12:00:01.5000000")]
        [InlineData(TimePeriods.Minute, 1.5, "2024-01-15 12:01:30.0000000")]
        [InlineData(TimePeriods.Hour, 1.5, "2024-01-15 13:30:00.0000000")]
        [InlineData(TimePeriods.Day, 1.5, "2024-01-17 00:00:00.0000000")]
        [InlineData(TimePeriods.Week, 0.5, "2024-01-19 00:00:00.0000000")]
        [InlineData(TimePeriods.Month, 1.9, "2024-02-15 12:00:00.0000000")]
        [InlineData(TimePeriods.Quarter, 1.9, "2024-04-15 12:00:00.0000000")]
        [InlineData(TimePeriods.HalfYear, 1.9, "2024-07-15 12:00:00.0000000")]
        [InlineData(TimePeriods.Year, 1.9, "2025-01-15 12:00:00.0000000")]
        public void Shift_MovesByThePeriod_TruncatingCountsFromMonthUp(TimePeriods period, double count, string expected)
        {
            Assert.Equal(expected, Time.Shift(period, count, From).ToString(Full));
        }

        [Fact]
        public void ParseWithFormat_ReadsTheFormat_MinValueOnABadString()
        {
            // The format puts the day before the month, so 05.03 is the fifth of March.
            Assert.Equal(new DateTime(2024, 3, 5, 7, 8, 0), Time.Parse("05.03.2024 07:08", "dd.MM.yyyy HH:mm"));
            // A string that does not match the format gives DateTime.MinValue rather than null or
            // an exception.
            Assert.Equal(DateTime.MinValue, Time.Parse("5 March", "dd.MM.yyyy HH:mm"));
        }

        /// <summary>
        /// A time with no date, with or without colons, is read as that clock time on today's local
        /// date; seconds count only when they are given.
        /// </summary>
        [Theory]
        [InlineData("2330", 0)]
        [InlineData("23:30", 0)]
        [InlineData("23:30:15", 15)]
        public void Parse_BareTime_IsTodayLocal(string time, int seconds)
        {
            Assert.Equal(DateTime.Now.Date.AddHours(23).AddMinutes(30).AddSeconds(seconds), Time.Parse(time));
        }

        [Fact]
        public void Parse_FullDate_AndNullOnBlank()
        {
            Assert.Equal(new DateTime(2024, 3, 5, 7, 8, 9), Time.Parse("2024-03-05 07:08:09"));
            // Whitespace alone gives null, while the overload that takes a format gives MinValue.
            Assert.Null(Time.Parse(" "));
        }

        [Fact]
        public void ParseToUtc_ReadsTheTimeInTheGivenZone()
        {
            // A fixed UTC+3 zone with no daylight rules, so every expected value is exactly three
            // hours off.
            var plus3 = TimeZoneInfo.CreateCustomTimeZone("plus3", TimeSpan.FromHours(3), "plus3", "plus3");

            // A time with no offset is taken as local to the zone and moved back three hours:
            // 07:08 there is 04:08 UTC.
            Assert.Equal(new DateTime(2024, 3, 5, 4, 8, 0), Time.ParseToUtc("2024-03-05 07:08", plus3));
            // A bare time takes its date from the zone's current day (UtcNow plus three hours),
            // and 23:30 there becomes 20:30 UTC on that date.
            Assert.Equal(DateTime.UtcNow.AddHours(3).Date.AddHours(20).AddMinutes(30), Time.ParseToUtc("2330", plus3));
            Assert.Equal(DateTime.UtcNow.AddHours(3).Date.AddHours(20).AddMinutes(30).AddSeconds(15), Time.ParseToUtc("23:30:15", plus3));
            // When the string carries its own offset, the zone argument is not used: Z keeps
            // 07:08, and +02:00 gives 05:08 UTC.
            Assert.Equal(new DateTime(2024, 3, 5, 7, 8, 0), Time.ParseToUtc("2024-03-05T07:08:00Z", plus3));
            Assert.Equal(new DateTime(2024, 3, 5, 5, 8, 0), Time.ParseToUtc("2024-03-05T07:08:00+02:00", plus3));
        }

        /// <summary>
        /// Sunday 2024-03-10 and Monday 2024-03-04 both map to Monday 2024-03-04 at midnight, so a
        /// Monday keeps its own date and only loses its time.
        /// </summary>
        [Theory]
        [InlineData("2024-03-10 15:00")]
        [InlineData("2024-03-04 15:00")]
        public void StartWeek_IsTheMondayBefore(string day)
        {
            Assert.Equal(new DateTime(2024, 3, 4), DateTime.Parse(day, CultureInfo.InvariantCulture).StartWeek());
        }

        [Fact]
        public void StartMonthAndFloor_CutTheDateDown()
        {
            var date = new DateTime(2024, 3, 17, 7, 38, 9);
            Assert.Equal(new DateTime(2024, 3, 1), date.StartMonth());
            // Floor cuts down to a whole multiple of the span within the day, so 07:38:09 with 15
            // minutes becomes 07:30:00.
            Assert.Equal(new DateTime(2024, 3, 17, 7, 30, 0), date.Floor(TimeSpan.FromMinutes(15)));
        }

        [Fact]
        public void EpochAndSpan_RoundTrip()
        {
            var utc = new DateTime(2024, 3, 5, 7, 8, 9, 123, DateTimeKind.Utc);

            // The seconds epoch drops the 123 milliseconds; only the millisecond epoch and the
            // span give the exact value back.
            Assert.Equal(utc.AddMilliseconds(-123), Time.FromEpoch(utc.ToEpoch()));
            Assert.Equal(utc, Time.FromEpochMs(utc.ToEpochMs()));
            // 86400 seconds is one day after 1970-01-01; text that is not a number gives null.
            Assert.Equal(new DateTime(1970, 1, 2), Time.FromEpoch("86400"));
            Assert.Null(Time.FromEpoch("soon"));
            Assert.Equal(utc, Time.FromSpan(Time.ToSpan(utc)));
        }
    }

    public class XDecimalTests
    {
        /// <summary>
        /// A positive count is a number of decimal places and a negative count works to the left of
        /// the point, so -2 means hundreds. Round sends 1250 to 1200 and 1.235 to 1.24, both
        /// midpoints ending on an even digit. Truncate moves toward zero (-1.239 to -1.23), and
        /// Floor moves toward negative infinity (-1.231 to -1.24).
        /// </summary>
        [Theory]
        [InlineData("Round", "1.235", 2, "1.24")]
        [InlineData("Round", "1250", -2, "1200")]
        [InlineData("Ceiling", "1.231", 2, "1.24")]
        [InlineData("Ceiling", "1201", -2, "1300")]
        [InlineData("Truncate", "-1.239", 2, "-1.23")]
        [InlineData("Truncate", "-1299", -2, "-1200")]
        [InlineData("Floor", "-1.231", 2, "-1.24")]
        [InlineData("Floor", "-1201", -2, "-1300")]
        public void RoundsToTheDigitPosition(string operation, string value, int count, string expected)
        {
            var source = decimal.Parse(value, CultureInfo.InvariantCulture);
            // Any operation name other than the first three goes to Floor.
            var result = operation switch
            {
                "Round" => source.Round(count),
                "Ceiling" => source.Ceiling(count),
                "Truncate" => source.Truncate(count),
                _ => source.Floor(count),
            };
            Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), result);
        }
    }

    public class XStringTests
    {
        [Fact]
        public void RightLeftEdges_CutTheString()
        {
            Assert.Equal("ef", "abcdef".Right(2));
            // Left appends the suffix only when it cuts, so "abc" at length 3 comes back
            // unchanged.
            Assert.Equal("abc...", "abcdef".Left(3, "..."));
            Assert.Equal("abc", "abc".Left(3, "..."));
            // Edges keeps both ends within the total length: 7 characters are two from the start,
            // the three dots and two from the end.
            Assert.Equal("12...89", "123456789".Edges(7));
        }

        /// <summary>
        /// The separator in the number may differ from the one passed: "1,5" read with "." and
        /// "1.5" read with "," both give 1.5. Exponents work with either separator, and blank or
        /// non-numeric text gives null.
        /// </summary>
        [Theory]
        [InlineData("1,5", ".", "1.5")]
        [InlineData("1.5", ",", "1.5")]
        [InlineData("1.5E2", ".", "150")]
        [InlineData("1,5E2", ",", "150")]
        [InlineData(" ", ".", null)]
        [InlineData("abc", ".", null)]
        public void ToDecimal_TakesEitherSeparatorAndExponents(string number, string separator, string expected)
        {
            // The current culture is set to the same separator, so the result does not depend on
            // the machine's regional settings.
            CultureInfo.CurrentCulture = Culture(separator);
            Assert.Equal(expected == null ? null : decimal.Parse(expected, CultureInfo.InvariantCulture), number.ToDecimal(separator));
        }

        [Fact]
        public void ToDecimal_WithoutSeparator_ReadsWithTheRegionalFormat_NotTheDisplayLanguage()
        {
            // The display language and the regional format are set to disagree; reading "1,5" as
            // 1.5 shows that the regional comma is used.
            CultureInfo.CurrentUICulture = Culture(".");
            CultureInfo.CurrentCulture = Culture(",");
            // A fresh load of the library, so its separator is captured under these cultures.
            var context = new System.Runtime.Loader.AssemblyLoadContext("cultures", true);
            // The method is called through reflection because the type in the new context is not
            // the one this test was compiled against.
            var toDecimal = context.LoadFromAssemblyPath(typeof(XString).Assembly.Location).GetType("templates.XString").GetMethod("ToDecimal", new[] { typeof(string) });

            Assert.Equal(1.5m, toDecimal.Invoke(null, new object[] { "1,5" }));
            // Unload is allowed because the context was created collectible.
            context.Unload();
        }

        [Fact]
        public void ToFloat_TakesEitherSeparator()
        {
            CultureInfo.CurrentCulture = Culture(",");
            // "2.5" is read as 2.5 even though both the separator passed and the culture use a
            // comma.
            Assert.Equal(2.5f, "2.5".ToFloat(","));
            Assert.Null("x".ToFloat(","));
        }

        /// <summary>
        /// Works on a clone, because the invariant culture itself cannot be changed.
        /// </summary>
        static CultureInfo Culture(string separator)
        {
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = separator;
            // A space as the group separator keeps it from matching either decimal separator the
            // tests use.
            culture.NumberFormat.NumberGroupSeparator = " ";
            return culture;
        }

        [Fact]
        public void HexToNumbers_ReadHex_ZeroOnBlank()
        {
            Assert.Equal(255L, "ff".HexToInt64());
            // Sixteen f digits fill every bit of a ulong; blank input gives 0 instead of throwing.
            Assert.Equal(ulong.MaxValue, "ffffffffffffffff".HexToUInt64());
            Assert.Equal(127, "7F".HexToInt32());
            Assert.Equal(0, " ".HexToInt32());
        }

        [Fact]
        public void Cut0xAndAdd0x_LowerCaseAndToggleThePrefix()
        {
            // Both helpers lower the case; Add0x does not add a second prefix when one is already
            // there.
            Assert.Equal("ab", "0xAB".Cut0x());
            Assert.Equal("0xab", "AB".Add0x());
            Assert.Equal("0xab", "0xAB".Add0x());
        }

        [Theory]
        [InlineData("1f00")]
        [InlineData("0x1F00")]
        public void HexBytes_ReadsWithAndWithoutPrefix(string hex)
        {
            Assert.Equal(new byte[] { 0x1f, 0x00 }, hex.HexBytes());
        }

        [Fact]
        public void HexBytes_RejectsBadInput()
        {
            // An odd number of digits or a non-hex digit throws FormatException; input with no
            // digits, blank or a bare prefix, throws ArgumentException.
            Assert.Throws<FormatException>(() => "abc".HexBytes());
            Assert.Throws<FormatException>(() => "0xzz".HexBytes());
            Assert.Throws<ArgumentException>(() => " ".HexBytes());
            Assert.Throws<ArgumentException>(() => "0x".HexBytes());
        }

        [Fact]
        public void HexString_OfArrayAndSpan()
        {
            var bytes = new byte[] { 0x1f, 0xa0, 0x05 };
            // The output is upper case with no prefix; the span overload reads only its two bytes
            // from offset 1.
            Assert.Equal("1FA005", bytes.HexString());
            Assert.Equal("A005", new Span<byte>(bytes, 1, 2).HexString());
        }
    }

    public class XExceptionTests
    {
        static void Inner() => throw new ArgumentException("inner");

        /// <summary>
        /// Wraps Inner's exception, giving a two-level chain for the trace tests.
        /// </summary>
        static void Outer()
        {
            try { Inner(); }
            catch (Exception ex) { throw new InvalidOperationException("boom", ex); }
        }

        /// <summary>
        /// Returns the exception that was thrown, or null when the action finishes normally.
        /// </summary>
        static Exception Caught(Action action)
        {
            try { action(); }
            catch (Exception ex) { return ex; }
            return null;
        }

        [Fact]
        public void MessageTrace_NamesMethodFileAndLine_AndGoesIntoTheInner()
        {
            var trace = Caught(Outer).MessageTrace();

            // The trace starts with the outer message, its method and its file line, with " /// "
            // between the parts, and then repeats the same pattern for the inner exception.
            Assert.Matches(@"^boom /// \S*Outer\(\) HelperTests\.cs:line \d+", trace);
            Assert.Matches(@" /// inner /// \S*Inner\(\) HelperTests\.cs:line \d+", trace);
        }

        [Fact]
        public void LastTrace_GivesOneFrame()
        {
            var trace = Caught(Inner).LastTrace();

            // The pattern is anchored at both ends, so LastTrace gives a single frame without the
            // message.
            Assert.Matches(@"^\S*Inner\(\) HelperTests\.cs:line \d+$", trace);
        }
    }

    public class XMonitorTests
    {
        readonly object first = new object(), second = new object();

        [Fact]
        public void TryDuoEnter_TakesBothWhenFree()
        {
            Assert.True(XMonitor.TryDuoEnter(first, second));
            Assert.True(Monitor.IsEntered(first) && Monitor.IsEntered(second));
            // A monitor belongs to the thread that entered it, so the test must release both locks
            // itself.
            Monitor.Exit(first);
            Monitor.Exit(second);
        }

        [Fact]
        public void TryDuoEnter_FalseHoldingNeither_WhenAnotherThreadHoldsOne()
        {
            using var held = new ManualResetEventSlim();
            using var release = new ManualResetEventSlim();
            // The holder thread takes second and blocks until release is set; held tells the test
            // the lock is taken before TryDuoEnter runs.
            var holder = new Thread(() => { lock (second) { held.Set(); release.Wait(); } });
            holder.Start();
            held.Wait();

            // With second held elsewhere, the call gives up after the 200 timeout and does not
            // keep first either.
            Assert.False(XMonitor.TryDuoEnter(first, second, 200));
            Assert.False(Monitor.IsEntered(first) || Monitor.IsEntered(second));
            release.Set();
            holder.Join();
        }

        [Fact]
        public void TryDuoEnter_FalseOnNull()
        {
            // A null lock object gives false rather than an exception.
            Assert.False(XMonitor.TryDuoEnter(first, null));
        }
    }
}
