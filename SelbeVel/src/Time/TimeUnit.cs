/*
 * Converts durations between nanoseconds and days, and blocks for a timeout given in a chosen
 * unit. Each of the seven subclasses fixes one source unit. Conversions to a coarser unit divide
 * and truncate toward zero, while conversions to a finer unit multiply through the saturating
 * helper X. The blocking methods split a timeout into whole milliseconds plus leftover
 * nanoseconds, which only the two sub-millisecond units can produce.
 */
using System;
using System.Threading;

namespace SelbeVel.Time
{
    public abstract class TimeUnit
    {
        /// <summary>
        /// Nanoseconds in one unit of each size from nanosecond to day, e.g. C2 = 1,000,000 per
        /// millisecond and C4 = 60 × 10^9 per minute.
        /// </summary>
        protected const long C0 = 1L;
        protected const long C1 = 1000L;
        protected const long C2 = 1000000L;
        protected const long C3 = 1000000000L;
        protected const long C4 = 60000000000L;
        protected const long C5 = 3600000000000L;
        protected const long C6 = 86400000000000L;
        protected const long MAX = Int64.MaxValue;

        public abstract long ToNanos(long d);
        public abstract long ToMicros(long d);
        public abstract long ToMillis(long d);
        public abstract long ToSeconds(long d);
        public abstract long ToMinutes(long d);
        public abstract long ToHours(long d);
        public abstract long ToDays(long d);
        /// <summary>
        /// Reads d in unit u and returns it in this instance's unit via u's matching To method;
        /// e.g. a SECONDS instance given 120000 and a MILLISECONDS u returns
        /// MILLISECONDS.ToSeconds(120000) = 120.
        /// </summary>
        public abstract long Convert(long d, TimeUnit u);

        /// <summary>
        /// Nanoseconds left in d once its whole-millisecond part m is removed; units of a
        /// millisecond and up return 0.
        /// </summary>
        protected abstract int ExcessNanos(long d, long m);

        /// <summary>
        /// Multiplies d by m, saturating at Int64.MaxValue or Int64.MinValue instead of wrapping;
        /// callers pass over as Int64.MaxValue / m truncated, so for MILLISECONDS.ToNanos (m =
        /// 1,000,000, over = 9,223,372,036,854) an input of 9,223,372,036,855 returns MaxValue
        /// while 9,223,372,036,854 still multiplies exactly.
        /// </summary>
        protected static long X(long d, long m, long over)
        {
            if (d > over) return MAX;
            if (d < -over) return Int64.MinValue;
            return d * m;
        }

        /// <summary>
        /// The caller must already hold obj's lock, as Monitor.Wait requires; a timeout of zero or
        /// less returns without waiting.
        /// </summary>
        public void TimedWait(Object obj, long timeout)
        {
            if (timeout > 0)
            {
                long millis = ToMillis(timeout);
                int nanos = ExcessNanos(timeout, millis);
                // A nonzero remainder is kept by building the TimeSpan in 100 ns ticks, 10,000 per
                // millisecond plus nanos / 100, which drops anything under 100 ns; e.g.
                // NANOSECONDS with 2,500,150 gives millis 2, nanos 500,150 and 25,001 ticks.
                if (nanos > 0)
                    Monitor.Wait(obj, new TimeSpan(millis * 10000 + nanos / 100));
                else
                    Monitor.Wait(obj, (int)millis);
            }
        }

        /// <summary>
        /// Uses TimedWait's millisecond/remainder split with Thread.Join; nonpositive timeouts do
        /// not join.
        /// </summary>
        public void TimedJoin(Thread thread, long timeout)
        {
            if (timeout > 0)
            {
                long millis = ToMillis(timeout);
                int nanos = ExcessNanos(timeout, millis);
                if (nanos > 0)
                    thread.Join(new TimeSpan(millis * 10000 + nanos / 100));
                else
                    thread.Join((int)millis);
            }
        }

        /// <summary>
        /// Sleeps the current thread using the same split; nonpositive timeouts skip the sleep.
        /// </summary>
        public void Sleep(long timeout)
        {
            if (timeout > 0)
            {
                long millis = ToMillis(timeout);
                int nanos = ExcessNanos(timeout, millis);
                if (nanos > 0)
                    Thread.Sleep(new TimeSpan(millis * 10000 + nanos / 100));
                else
                    Thread.Sleep((int)millis);
            }
        }
    }

    /// <summary>
    /// Coarser conversions truncate toward zero, e.g. ToMillis(1,999,999) = 1 and
    /// ToMillis(-1,999,999) = -1.
    /// </summary>
    public class NANOSECONDS : TimeUnit
    {
        public override long ToNanos(long d) { return d; }
        public override long ToMicros(long d) { return d / C1; }
        public override long ToMillis(long d) { return d / C2; }
        public override long ToSeconds(long d) { return d / C3; }
        public override long ToMinutes(long d) { return d / C4; }
        public override long ToHours(long d) { return d / C5; }
        public override long ToDays(long d) { return d / C6; }
        public override long Convert(long d, TimeUnit u) { return u.ToNanos(d); }
        protected override int ExcessNanos(long d, long m) { return (int)(d - (m * C2)); }
    }

    public class MICROSECONDS : TimeUnit
    {
        public override long ToNanos(long d) { return X(d, C1, 9223372036854775L); }
        public override long ToMicros(long d) { return d; }
        public override long ToMillis(long d) { return d / C1; }
        public override long ToSeconds(long d) { return d / C2; }
        public override long ToMinutes(long d) { return d / 60000000L; }
        public override long ToHours(long d) { return d / 3600000000L; }
        public override long ToDays(long d) { return d / 86400000000L; }
        public override long Convert(long d, TimeUnit u) { return u.ToMicros(d); }
        /// <summary>
        /// Scales d to nanoseconds before subtracting; e.g. d = 1500 µs with m = 1 leaves 500,000
        /// ns.
        /// </summary>
        protected override int ExcessNanos(long d, long m) { return (int)((d * C1) - (m * C2)); }
    }

    public class MILLISECONDS : TimeUnit
    {
        public override long ToNanos(long d) { return X(d, C2, 9223372036854L); }
        public override long ToMicros(long d) { return X(d, C1, 9223372036854775L); }
        public override long ToMillis(long d) { return d; }
        public override long ToSeconds(long d) { return d / C1; }
        public override long ToMinutes(long d) { return d / 60000L; }
        public override long ToHours(long d) { return d / 3600000L; }
        public override long ToDays(long d) { return d / 86400000L; }
        public override long Convert(long d, TimeUnit u) { return u.ToMillis(d); }
        protected override int ExcessNanos(long d, long m) { return 0; }
    }

    public class SECONDS : TimeUnit
    {
        public override long ToNanos(long d) { return X(d, C3, 9223372036L); }
        public override long ToMicros(long d) { return X(d, C2, 9223372036854L); }
        public override long ToMillis(long d) { return X(d, C1, 9223372036854775L); }
        public override long ToSeconds(long d) { return d; }
        public override long ToMinutes(long d) { return d / 60; }
        public override long ToHours(long d) { return d / 3600; }
        public override long ToDays(long d) { return d / 86400; }
        public override long Convert(long d, TimeUnit u) { return u.ToSeconds(d); }
        protected override int ExcessNanos(long d, long m) { return 0; }
    }

    /// <summary>
    /// Finer conversions saturate through X with their own bounds; e.g. ToNanos caps above
    /// 153,722,867 minutes, since 153,722,868 × 60 × 10^9 exceeds Int64.MaxValue.
    /// </summary>
    public class MINUTES : TimeUnit
    {
        public override long ToNanos(long d) { return X(d, C4, 153722867L); }
        public override long ToMicros(long d) { return X(d, 60000000L, 153722867280L); }
        public override long ToMillis(long d) { return X(d, 60000L, 153722867280912L); }
        public override long ToSeconds(long d) { return X(d, 60L, 153722867280912930L); }
        public override long ToMinutes(long d) { return d; }
        public override long ToHours(long d) { return d / 60; }
        public override long ToDays(long d) { return d / (24 * 60); }
        public override long Convert(long d, TimeUnit u) { return u.ToMinutes(d); }
        protected override int ExcessNanos(long d, long m) { return 0; }
    }

    public class HOURS : TimeUnit
    {
        public override long ToNanos(long d) { return X(d, C5, 2562047L); }
        public override long ToMicros(long d) { return X(d, 3600000000L, 2562047788L); }
        public override long ToMillis(long d) { return X(d, 3600000L, 2562047788015L); }
        public override long ToSeconds(long d) { return X(d, 3600L, 2562047788015215L); }
        public override long ToMinutes(long d) { return X(d, 60L, 153722867280912930L); }
        public override long ToHours(long d) { return d; }
        public override long ToDays(long d) { return d / 24; }
        public override long Convert(long d, TimeUnit u) { return u.ToHours(d); }
        protected override int ExcessNanos(long d, long m) { return 0; }
    }

    /// <summary>
    /// Every conversion to a finer unit is a bounded multiplication; the tightest bound, 106,751
    /// days, applies to ToNanos.
    /// </summary>
    public class DAYS : TimeUnit
    {
        public override long ToNanos(long d) { return X(d, C6, 106751L); }
        public override long ToMicros(long d) { return X(d, 86400000000L, 106751991L); }
        public override long ToMillis(long d) { return X(d, 86400000L, 106751991167L); }
        public override long ToSeconds(long d) { return X(d, 86400L, 106751991167300L); }
        public override long ToMinutes(long d) { return X(d, 24 * 60L, 6405119470038038L); }
        public override long ToHours(long d) { return X(d, 24L, 384307168202282325L); }
        public override long ToDays(long d) { return d; }
        public override long Convert(long d, TimeUnit u) { return u.ToDays(d); }
        protected override int ExcessNanos(long d, long m) { return 0; }
    }
}
