using System.IO;

namespace Spindle.Core;

/// <summary>A plain text log, kept small.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                var f = new FileInfo(Paths.LogFile);
                // Past about 2 MB the whole file is deleted and started again, so older lines are
                // lost rather than rotated.
                if (f.Exists && f.Length > 2_000_000) f.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never take the recorder down */ }
    }
}
