/*
 * Extension methods that cut a DateTime down to day or week boundaries by subtracting its own
 * hour, minute, second and sub-second parts.
 */
using System;

namespace PelviTia.Background
{
    public static class DateTimeExtensions
    {
        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek startOfWeek)
        {
            // The number of days to step back, wrapped into 0..6. For example, a Wednesday with
            // Monday as the start gives (7 + 2) % 7 = 2, and a Sunday gives (7 - 1) % 7 = 6.
            int diff = (7 + (dt.DayOfWeek - startOfWeek)) % 7;
            DateTime temp = dt.AddDays(-1 * diff);
            temp = temp.AddHours(-dt.Hour);
            temp = temp.AddMinutes(-dt.Minute);
            temp = temp.AddSeconds(-dt.Second);
            return temp.AddTicks(-(temp.Ticks % TimeSpan.TicksPerSecond));
        }

        public static DateTime EndOfDay(this DateTime dt)
        {
            // Moves to the next midnight, then steps back 1 ms, which gives 23:59:59.999 of the
            // same day.
            DateTime temp = dt.AddDays(1);
            temp = temp.AddHours(-dt.Hour);
            temp = temp.AddMinutes(-dt.Minute);
            temp = temp.AddSeconds(-dt.Second);
            temp = temp.AddTicks(-(temp.Ticks % TimeSpan.TicksPerSecond));
            return temp.AddMilliseconds(-1);
        }

        public static DateTime StartOfDay(this DateTime dt)
        {
            var temp = dt.AddHours(-dt.Hour);
            temp = temp.AddMinutes(-dt.Minute);
            temp = temp.AddSeconds(-dt.Second);
            return temp.AddTicks(-(temp.Ticks % TimeSpan.TicksPerSecond));
        }
    }
}
