/*
 * Builds error text from the exception message, then each inner exception's message on its own
 * indented "Caused by:" line, with trailing newlines trimmed.
 */
using System;
using System.Text;

namespace WinTON;

internal static class GuiFeedback
{
    internal static string FormatException(Exception ex)
    {
        var sb = new StringBuilder();
        sb.AppendLine(ex.Message);
        Exception? inner = ex.InnerException;
        while (inner != null)
        {
            sb.AppendLine($"  Caused by: {inner.Message}");
            inner = inner.InnerException;
        }
        return sb.ToString().TrimEnd();
    }
}
