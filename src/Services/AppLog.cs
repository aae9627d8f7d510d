/*
 * Writes timestamped, single-line diagnostic entries to a log file in the configured log folder,
 * with URLs replaced by [URL] and text capped at 8192 characters. Init sets the path, rotates an
 * oversized file and logs a startup line. Info and Error can be called before Init because Write
 * falls back to the same path. A shared lock serializes the size check, rotation and append, and
 * every I/O failure is swallowed so logging never throws to callers.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Draveria.Desktop.Configuration;

namespace Draveria.Desktop.Services;

/// <summary>Tiny local diagnostics log. Append-only, size-capped (rotates to .1) under the log folder.
/// URLs are redacted and every entry is kept to a single line.</summary>
internal static class AppLog
{
    /// <summary>
    /// Cap in bytes. When the next append would pass it, the file is moved to a single .1 backup,
    /// replacing any earlier one.
    /// </summary>
    private const int MaximumFileBytes = 1_000_000;

    private static readonly object Gate = new();
    private static string? _file;
    /// <summary>
    /// Matches http, https and draveria URLs, stopping at whitespace, quotes or angle brackets.
    /// </summary>
    private static readonly Regex PrivateUrl = new(
        @"\b(?:https?|draveria)://[^\s\""'<>]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static void Init()
    {
        try
        {
            Directory.CreateDirectory(AppConfig.LogFolder);
            _file = Path.Combine(AppConfig.LogFolder, "draveria.log");
            TrimIfLarge();
            Info($"Draveria {AppConfig.Version} starting (base={AppConfig.BaseUrl})");
        }
        catch { }
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", FormatError(message, ex));

    internal static string FormatError(string message, Exception? exception) =>
        Redact(exception is null ? message : $"{message} :: {exception.GetType().FullName} (0x{exception.HResult:X8}) {exception.StackTrace}");

    private static string Redact(string value)
    {
        var single = PrivateUrl.Replace(value, "[URL]").Replace('\r', ' ').Replace('\n', ' ');
        return single.Length > 8192 ? single[..8192] + " [truncated]" : single;
    }

    private static void Write(string level, string message)
    {
        var file = _file ?? Path.Combine(AppConfig.LogFolder, "draveria.log");
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppConfig.LogFolder);
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {Redact(message)}{Environment.NewLine}";
                // Example: a 999,950-byte file plus an 80-byte line gives 1,000,030, which is
                // above the cap, so the file rotates and the line starts a fresh file.
                if (File.Exists(file) && new FileInfo(file).Length + Encoding.UTF8.GetByteCount(line) > MaximumFileBytes)
                    File.Move(file, file + ".1", true);
                File.AppendAllText(file, line);
            }
        }
        catch { }
    }

    private static void TrimIfLarge()
    {
        try
        {
            if (_file is not null && File.Exists(_file) && new FileInfo(_file).Length > MaximumFileBytes)
                File.Move(_file, _file + ".1", true);
        }
        catch { }
    }
}
