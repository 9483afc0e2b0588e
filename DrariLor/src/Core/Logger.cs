/*
 * Appends timestamped INFO or WARN lines to one file under logs beside the executable; every write
 * recreates the folder if needed and runs under one lock, so lines from different threads of this
 * process don't interleave.
 */
using System;
using System.IO;

namespace DrariLor.Core;

/// <summary>
/// 追加写 logs/DrariLor.log（程序目录下），写失败静默。
/// </summary>
public static class Logger
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);

    private static void Write(string level, string message)
    {
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "logs");
            lock (Gate)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "DrariLor.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { /* 日志失败不影响主流程 */ }
    }
}
