/*
 * Turns an exception into short display text: Describe joins the type name, a one-line message
 * and, when known, the top stack frame with its file and line. Describe and UserMessage first
 * unwrap aggregate exceptions that hold exactly one inner exception.
 */
using System.Diagnostics;
using System.IO;

namespace RalriTor.Data;

public static class FailureSummary
{
    public static string Describe(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        var inner = Unwrap(ex);

        var where = TopFrame(inner);
        var what = inner.GetType().Name + ": " + UserMessage(inner);
        return where is null ? what : what + " (at " + where + ")";
    }

    public static string UserMessage(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        var inner = Unwrap(ex);

        var text = (inner.Message ?? string.Empty).Trim();
        var cut = text.IndexOfAny(new[] { '\r', '\n' });
        // Only the first line is kept, so "Bad input\r\nDetails" becomes "Bad input".
        if (cut >= 0) text = text[..cut].Trim();

        return text.Length > 0 ? text : inner.GetType().Name;
    }

   public static string? TopFrame(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        var frame = new StackTrace(ex, fNeedFileInfo: true).GetFrame(0);
        var method = frame?.GetMethod();
        // Null when the trace has no frame, as for an exception that was never thrown.
        if (frame is null || method == null) return null;

      var name = (method.DeclaringType?.Name ?? "?") + "." + method.Name;
        var file = frame.GetFileName();
        return file is null
            ? name
            : name + " in " + Path.GetFileName(file) + ":"
                + frame.GetFileLineNumber().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static Exception Unwrap(Exception ex)
    {
        // Loops through nested one-child aggregates; an aggregate with two or more inner
        // exceptions is returned as it is.
        while (ex is AggregateException aggregate && aggregate.InnerExceptions is { Count: 1 })
            ex = aggregate.InnerExceptions[0];
        return ex;
    }
}
