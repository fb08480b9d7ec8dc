/*
 * The app's diagnostics log: each entry goes to a log file under the given folder and to a short
 * in-memory list of recent entries. URLs in messages pass through LogRedactor first, so the log
 * holds no passwords, tokens or student numbers. A log file that cannot be written leaves
 * LogFilePath null and keeps the in-memory list.
 */
using System.Text.RegularExpressions;

namespace MIRALOR.OneStop.Core.Diagnostics;

public enum DiagnosticLevel
{
    Info,
    Warn,
    Error,
}

public sealed record DiagnosticEntry(DateTimeOffset Timestamp, DiagnosticLevel Level, string Message);

public interface IDiagnosticsService
{
    void Info(string message);
    void Warn(string message, Exception? ex = null);
    void Error(string message, Exception? ex = null);
    IReadOnlyList<DiagnosticEntry> Recent { get; }
    string? LogFilePath { get; }
}

public sealed partial class DiagnosticsService : IDiagnosticsService
{
    private const int RecentLimit = 200;
    private readonly Queue<DiagnosticEntry> _recent = new();
    private readonly Lock _lock = new();

    public DiagnosticsService(string logDirectory)
    {
        try
        {
            Directory.CreateDirectory(logDirectory);
            LogFilePath = Path.Combine(logDirectory, "onestop.log");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogFilePath = null;
        }
    }

    public string? LogFilePath { get; private set; }

    public IReadOnlyList<DiagnosticEntry> Recent
    {
        get { lock (_lock) return _recent.ToList(); }
    }

    public void Info(string message) => Write(DiagnosticLevel.Info, message, null);
    public void Warn(string message, Exception? ex = null) => Write(DiagnosticLevel.Warn, message, ex);
    public void Error(string message, Exception? ex = null) => Write(DiagnosticLevel.Error, message, ex);

    private void Write(DiagnosticLevel level, string message, Exception? ex)
    {
        if (ex is not null) message += $" ({ex.GetType().Name}: {ex.Message})";
        message = UrlPattern().Replace(message, m =>
            Uri.TryCreate(m.Value, UriKind.Absolute, out var uri) ? LogRedactor.RedactUrl(uri) : "(URL removed)");
        var entry = new DiagnosticEntry(DateTimeOffset.UtcNow, level, message);
        lock (_lock)
        {
            _recent.Enqueue(entry);
            while (_recent.Count > RecentLimit) _recent.Dequeue();
            if (LogFilePath is null) return;
            try
            {
                File.AppendAllText(LogFilePath, $"{entry.Timestamp:O} [{level}] {message}{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                LogFilePath = null;
            }
        }
    }

    [GeneratedRegex(@"https?://[^\s""'<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlPattern();
}
