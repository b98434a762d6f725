/*
 * A plain text log, launcher.log in the launcher's state folder: one line per entry with the UTC
 * time and the level. A failed write is dropped, so logging never stops the launcher.
 */
using System.IO;
using Nova;

namespace MineNia;

internal enum LogLevel { Info }

internal static class LogSink
{
    public static void Write(LogLevel level, string text)
    {
        try
        {
            Directory.CreateDirectory(Local.StateDir);
            File.AppendAllText(Path.Combine(Local.StateDir, "launcher.log"),
                $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {level} {text}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
