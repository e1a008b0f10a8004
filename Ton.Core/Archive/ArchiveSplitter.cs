using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Ton.Core.Archive;

/// <summary>
/// Splits large .ton archives into parts and reassembles.
/// </summary>
public static class ArchiveSplitter
{
    /// <summary>
    /// Splits a .ton file into parts of the specified size.
    /// Outputs: base.ton.001, base.ton.002, etc.
    /// </summary>
    public static void Split(string archivePath, long maxPartSize)
    {
        var fileInfo = new FileInfo(archivePath);
        if (!fileInfo.Exists)
            throw new FileNotFoundException("Archive not found.", archivePath);

        // Archives at or under the limit stay as a single file and are not deleted.
        if (fileInfo.Length <= maxPartSize)
            return; // No split needed

        // Example: a 2.5 GB file with 1 GB parts gives 3 parts, the last holding 0.5 GB.
        var partCount = (int)Math.Ceiling((double)fileInfo.Length / maxPartSize);

        using var input = File.OpenRead(archivePath);
        var buffer = new byte[81920];

        for (int part = 1; part <= partCount; part++)
        {
            var partPath = $"{archivePath}.{part:D3}";
            // Each part takes a full maxPartSize except the last, which takes what remains.
            var toRead = Math.Min(maxPartSize, fileInfo.Length - input.Position);

            using var output = File.Create(partPath);
            long bytesWritten = 0;
            while (bytesWritten < toRead)
            {
                var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, toRead - bytesWritten));
                if (read == 0) break;
                output.Write(buffer, 0, read);
                bytesWritten += read;
            }
        }

        // The handle has to be closed before File.Delete, or the delete can fail on platforms that
        // lock open files.
        input.Close();

        // Remove the original
        File.Delete(archivePath);
    }

    /// <summary>
    /// Detects split parts and reassembles into a single .ton file.
    /// Returns the path to the reassembled archive.
    /// </summary>
    public static string ReassembleIfNeeded(string archivePath)
    {
        // If the archive already exists, use it directly
        if (File.Exists(archivePath))
        {
            var ext = Path.GetExtension(archivePath);
            // An existing path whose extension starts with .0 or .1 is treated as a part, not a
            // whole archive.
            if (!ext.StartsWith(".0") && !ext.StartsWith(".1"))
                return archivePath; // It's the original archive
        }

        // Check for split parts
        var basePath = archivePath;
        // Strips a trailing ".NNN" so "a.ton.002" and "a.ton" both look for parts from a.ton.001.
        if (basePath.Length > 4 && char.IsDigit(basePath[^1]) && basePath[^4] == '.')
            basePath = basePath[..^4]; // Strip .NNN

        var parts = new List<string>();
        // Parts must be contiguous from .001; the first gap ends the scan, and at most 999 parts
        // are read.
        for (int i = 1; i < 1000; i++)
        {
            var partPath = $"{basePath}.{i:D3}";
            if (!File.Exists(partPath)) break;
            parts.Add(partPath);
        }

        if (parts.Count == 0)
            return archivePath; // No parts found, assume it's a direct archive

        var outputPath = basePath;
        if (!outputPath.EndsWith(".ton", StringComparison.OrdinalIgnoreCase))
            outputPath += ".ton";

        // Reassemble
        var tmpPath = outputPath + ".tmp";
        using (var output = File.Create(tmpPath))
        {
            var buffer = new byte[81920];
            foreach (var part in parts)
            {
                using var input = File.OpenRead(part);
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    output.Write(buffer, 0, read);
            }
        }

        if (File.Exists(outputPath)) File.Delete(outputPath);
        File.Move(tmpPath, outputPath);
        return outputPath;
    }

    /// <summary>Parse human-readable size strings like "2GB", "500MB", "1.5GB".</summary>
    public static long ParseSize(string sizeStr)
    {
        sizeStr = sizeStr.Trim().ToUpperInvariant();

        // A bare integer is taken as bytes; units are binary, so "1.5GB" gives 1.5 × 1024³ =
        // 1610612736.
        if (long.TryParse(sizeStr, out var bytes))
            return bytes;

        double multiplier = 1;
        string numberPart = sizeStr;

        if (sizeStr.EndsWith("TB")) { multiplier = 1024.0 * 1024 * 1024 * 1024; numberPart = sizeStr[..^2]; }
        else if (sizeStr.EndsWith("GB")) { multiplier = 1024.0 * 1024 * 1024; numberPart = sizeStr[..^2]; }
        else if (sizeStr.EndsWith("MB")) { multiplier = 1024.0 * 1024; numberPart = sizeStr[..^2]; }
        else if (sizeStr.EndsWith("KB")) { multiplier = 1024.0; numberPart = sizeStr[..^2]; }
        else if (sizeStr.EndsWith("B")) { numberPart = sizeStr[..^1]; }

        // Invariant culture means "1.5" always parses with a dot, and thousands separators are
        // accepted.
        if (double.TryParse(numberPart.Trim(), NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out var val))
            return (long)(val * multiplier);

        throw new FormatException("Cannot parse size: " + sizeStr);
    }
}
