/*
 * Supports the event-log query with its time window and process-id parsing.
 */
using System;

namespace DalvaRio.Launcher.Core.Diagnostics;

public static partial class ClientCrashDiagnostic
{
    public static long EventWindowMs(DateTime sinceUtc)
    {
        // Elapsed time since session start plus 10 s, floored at 60 s: a start 30 s ago gives
        // 60,000 ms, and a start five minutes ago gives 310,000 ms.
        return Math.Max(60_000, (long)(DateTime.UtcNow - sinceUtc).TotalMilliseconds + 10_000);
    }

    /// <summary>
    /// Accepts decimal or 0x-prefixed hex ("0x1A2C" gives 6700); blank or unparseable input gives
    /// null.
    /// </summary>
    public static int? ParseEventProcessId(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return int.TryParse(value[2..], System.Globalization.NumberStyles.HexNumber, null, out int h) ? h : null;
        }
        return int.TryParse(value, out int d) ? d : null;
    }
}
