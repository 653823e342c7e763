/*
 * Writes timestamped, tagged lines to app.log in a LordaTec folder under local application data.
 * The static constructor truncates the file with a header line once per process. Appends are
 * serialized through one lock, and every file error is swallowed.
 */
using System;
using System.IO;

namespace LordaTec.Helpers;

public static class Logger
{
    private static readonly string LogPath;
    private static readonly object Lock = new();

    static Logger()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordaTec");
        Directory.CreateDirectory(dir);
        LogPath = Path.Combine(dir, "app.log");
        try { File.WriteAllText(LogPath, $"=== LordaTec log iniciado {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n"); }
        catch { }
    }

    public static void Log(string tag, string msg)
    {
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] [{tag}] {msg}";
        lock (Lock)
        {
            try { File.AppendAllText(LogPath, line + Environment.NewLine); }
            catch { }
        }
    }

    public static string GetLogPath() => LogPath;
}
