/*
 * Appends one JSON line per call to a fixed log file, tagged with a constant session id and a
 * Unix-millisecond timestamp; the detail is written under "data" only when it is non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace WinTON;

internal static class DebugSessionLog
{
    private const string LogPath = @"c:\Users\someuser\OneDrive\Desktop\.ton compression\debug-565af4.log";

    internal static void Write(string hypothesisId, string location, string message, string? detail = null)
    {
        // Any failure, such as a missing folder, is swallowed, so logging never throws into the
        // caller.
        try
        {
            var o = new Dictionary<string, object?>
            {
                ["sessionId"] = "565af4",
                ["hypothesisId"] = hypothesisId,
                ["location"] = location,
                ["message"] = message,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            if (!string.IsNullOrEmpty(detail))
                o["data"] = detail;
            var line = JsonSerializer.Serialize(o);
            File.AppendAllText(LogPath, line + Environment.NewLine);
        }
        catch
        {
        }
    }
}
