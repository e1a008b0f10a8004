namespace Ton.Cli.Commands;

/// <summary>Reports a command's failure on standard error.</summary>
internal static class CliSafe
{
    public static void ReportException(Exception ex, string? context = null)
        => Console.Error.WriteLine(context == null ? $"Error: {ex.Message}" : $"Error: {context}: {ex.Message}");
}
