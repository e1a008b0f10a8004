namespace WinTON;

/// <summary>Checks that the memory Optimum RAM mode uses is available before a job starts.</summary>
internal static class OptimumRamMode
{
    internal readonly record struct Precheck(bool Success, string Message);

    /// <summary>Compression: one 32 MB block per worker, as the Compress dialog's hints set.</summary>
    internal static Precheck PrecheckForCompression()
        => Check(Math.Max(2, Environment.ProcessorCount) * 32L * 1024 * 1024, "compression");

    /// <summary>Extraction: the reader's 4 MB buffers.</summary>
    internal static Precheck PrecheckForExtraction() => Check(4L * 1024 * 1024, "extraction");

    private static Precheck Check(long needed, string job)
    {
        var available = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return available >= needed
            ? new Precheck(true, "")
            : new Precheck(false,
                $"Optimum RAM {job} needs about {Ton.Core.Archive.TonArchiveWriter.FormatSize(needed)} of memory, " +
                $"but only {Ton.Core.Archive.TonArchiveWriter.FormatSize(available)} is available. Turn Optimum RAM off or close other programs.");
    }
}
