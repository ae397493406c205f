/*
 * Converts between DateTime and whole milliseconds or seconds since the Unix epoch, reads the
 * current UTC time in those units, and provides min, max, clamp and multiply helpers for DateTime
 * and TimeSpan. DateTime.MaxValue is mapped to a precomputed count in both directions, so it
 * survives a round trip through a truncated timestamp.
 */
using System;

namespace BrisaTec.Util
{
    public static class XTime
    {
        public const long Infinity = -1;

        // For conversions.
        public const long MillisecondsPerSecond = 1000;
        public const long MillisecondsPerMinute = 60000;
        public const long MillisecondsPerHour = 3600000;
        public const long MillisecondsPerDay = 86400000;

        /// <summary>
        /// Static field initializers run in textual order, so UnixEpoch must stay above the two
        /// fields computed from it.
        /// </summary>
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static readonly long DateTimeMaxValueInMilliseconds = dateTimeToMilliseconds(DateTime.MaxValue);
        public static readonly long DateTimeMaxValueInSeconds = dateTimeToSeconds(DateTime.MaxValue);

        public static long Milliseconds
        {
            get
            {
                // A tick is 100 ns, so 10000 ticks make one millisecond; integer division drops
                // the leftover ticks.
                return (DateTime.UtcNow - UnixEpoch).Ticks / 10000;
            }
        }

        public static long Seconds
        {
            get
            {
                return (DateTime.UtcNow - UnixEpoch).Ticks / (10000 * 1000);
            }
        }

        public static string ShortLocalTimeString
        {
            get
            {
                // "h:mm" is a 12-hour clock without an AM/PM marker, so 14:05 local time shows as
                // "2:05".
                return DateTime.Now.ToString("h:mm");
            }
        }

        //NOTE:  Keeping the dateTimeToMilliseconds and dateTimeToSeconds private to try to keep the use of this class
        //to DateTime and int64 values only
        static long dateTimeToMilliseconds(DateTime time)
        {
            return (time - UnixEpoch).Ticks / 10000;
        }

        public static long ToTimestampMilliseconds(DateTime dateTime)
        {
            // This branch returns the same value the general conversion would give; the check that
            // matters is in the reverse conversion.
            if (dateTime == DateTime.MaxValue)
            {
                return DateTimeMaxValueInMilliseconds;
            }
            return dateTimeToMilliseconds(dateTime);
        }

        public static DateTime TimestampMillisecondsToDateTime(long milliseconds)
        {
            // DateTime.MaxValue's ticks are not a whole number of milliseconds, so converting its
            // truncated count back would land just below MaxValue. This check restores MaxValue
            // exactly.
            if (milliseconds == DateTimeMaxValueInMilliseconds)
            {
                return DateTime.MaxValue;
            }

            return UnixEpoch + new TimeSpan(milliseconds * 10000);
        }

        static long dateTimeToSeconds(DateTime time)
        {
            return (time - UnixEpoch).Ticks / (10000 * 1000);
        }

        public static DateTime TimestampSecondsToDateTime(long seconds)
        {
            // Same sentinel handling as the millisecond conversion: without it, MaxValue's
            // truncated seconds would convert back to a time just below MaxValue.
            if (seconds == DateTimeMaxValueInSeconds)
            {
                return DateTime.MaxValue;
            }

            return UnixEpoch + new TimeSpan(seconds * (10000 * 1000));
        }

        public static TimeSpan Min(TimeSpan a, TimeSpan b)
        {
            // When the values are equal, b is returned; the same holds for the other Min and Max
            // overloads.
            return (a.Ticks < b.Ticks) ? a : b;
        }

        public static DateTime Min(DateTime a, DateTime b)
        {
            return (a < b) ? a : b;
        }

        public static TimeSpan Max(TimeSpan a, TimeSpan b)
        {
            return (a.Ticks > b.Ticks) ? a : b;
        }

        public static DateTime Max(DateTime a, DateTime b)
        {
            return (a > b) ? a : b;
        }

        public static DateTime Clamp(DateTime value, DateTime min, DateTime max)
        {
            // min is tested first, so if min is greater than max, a value below min returns min.
            return value < min ? min : value > max ? max : value;
        }

        public static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static TimeSpan Multiply(TimeSpan value, int multiplier)
        {
            return TimeSpan.FromTicks(value.Ticks * multiplier);
        }

        public static TimeSpan Multiply(TimeSpan value, double multiplier)
        {
            // The double product is cast to long, truncating toward zero: 10 ticks times 0.25
            // gives 2 ticks.
            return TimeSpan.FromTicks((long)(value.Ticks * multiplier));
        }
    }
}
