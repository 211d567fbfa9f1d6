/*
 * Estimates server UTC in seconds. Sync stores the given time, or the local clock when the value
 * is not positive, together with a Stopwatch timestamp. Seconds adds the elapsed time since then,
 * and uses the local clock before any Sync.
 */
using System;
using System.Diagnostics;

namespace Client.Envir
{
    public static class WorldWeatherClock
    {
        private static long received;
        private static double seconds;
        public static void Sync(long utcMilliseconds)
        {
            seconds = utcMilliseconds > 0 ? utcMilliseconds / 1000.0 : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
            received = Stopwatch.GetTimestamp();
        }
        public static double Seconds => received == 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 : seconds + Stopwatch.GetElapsedTime(received).TotalSeconds;
    }
}
