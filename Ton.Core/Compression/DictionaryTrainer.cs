/*
 * Gathers byte samples from files, or from in-memory payloads keyed by the same path, and trains a
 * Zstandard dictionary from them with ZstdSharp's DictBuilder. Inputs up to 24 KB are sampled
 * whole, larger ones by their first and last 12 KB, and sampling stops once the running total
 * reaches 12 MB. Unreadable files are skipped, and a failed or impossible training run yields an
 * empty array rather than an exception, so callers must treat an empty result as no dictionary.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using ZstdSharp;

namespace Ton.Core.Compression;

public static class DictionaryTrainer
{
    // Cap per-file sampling so a few multi-GB media files don't dominate training memory.
    private const int MaxSamplePerFile = 24 * 1024;

    // Cap total sample bytes fed to TrainFromBuffer so a many-thousand-file tree doesn't
    // allocate unbounded memory during dictionary training.
    private const int MaxTotalSampleBytes = 12 * 1024 * 1024;

    // Maximum size of the trained dictionary in bytes.
    private const int MaxDictionarySize = 110 * 1024;

    public static byte[] TrainDictionary(IReadOnlyList<string> filePaths)
        => TrainDictionary(filePaths, null);

    public static byte[] TrainDictionary(
        IReadOnlyList<string> filePaths,
        IReadOnlyDictionary<string, byte[]>? inMemoryPayloads)
    {
        var samples = new List<byte[]>();
        int totalSampleBytes = 0;

        foreach (var path in filePaths)
        {
            // The cap is only checked between files and between head and tail, so the total can
            // pass 12 MB by up to one sample.
            if (totalSampleBytes >= MaxTotalSampleBytes)
            {
                break;
            }

            try
            {
                // An in-memory payload takes precedence over the file on disk; an empty payload
                // falls through to reading the file.
                if (inMemoryPayloads != null && inMemoryPayloads.TryGetValue(path, out var payload) && payload.Length > 0)
                {
                    AddSampleFromBuffer(payload, samples, ref totalSampleBytes);
                    continue;
                }

                using var fs = File.OpenRead(path);
                var fileLength = fs.Length;
                if (fileLength <= 0)
                {
                    continue;
                }

                if (fileLength <= MaxSamplePerFile)
                {
                    var buffer = new byte[fileLength];
                    // A single Read may return fewer bytes than asked; the buffer is trimmed to
                    // what arrived rather than read again.
                    int totalRead = fs.Read(buffer, 0, (int)fileLength);
                    if (totalRead <= 0)
                    {
                        continue;
                    }

                    if (totalRead < buffer.Length)
                    {
                        Array.Resize(ref buffer, totalRead);
                    }

                    samples.Add(buffer);
                    totalSampleBytes += buffer.Length;
                }
                else
                {
                    // headLen is 12,288 bytes, half the per-file cap, so head plus tail stay
                    // within 24 KB.
                    int headLen = MaxSamplePerFile / 2;
                    var head = new byte[headLen];
                    int headRead = fs.Read(head, 0, headLen);
                    if (headRead < headLen) Array.Resize(ref head, headRead);
                    if (headRead > 0)
                    {
                        samples.Add(head);
                        totalSampleBytes += head.Length;
                    }

                    if (totalSampleBytes >= MaxTotalSampleBytes) continue;

                    // For a 30,000-byte file the head covers bytes 0–12,287 and the tail starts at
                    // max(12,288, 17,712) = 17,712 and takes 12,288 bytes, skipping the middle.
                    long tailSeekStart = Math.Max(headLen, fileLength - headLen);
                    fs.Seek(tailSeekStart, SeekOrigin.Begin);
                    int tailLen = (int)Math.Min(headLen, fileLength - tailSeekStart);
                    if (tailLen <= 0) continue;

                    var tail = new byte[tailLen];
                    int tailRead = fs.Read(tail, 0, tailLen);
                    if (tailRead < tailLen) Array.Resize(ref tail, tailRead);
                    if (tailRead > 0)
                    {
                        samples.Add(tail);
                        totalSampleBytes += tail.Length;
                    }
                }
            }
            catch
            {
                // Skip unreadable files during training.
            }
        }

        // Training needs at least two samples; with fewer, no dictionary is produced.
        if (samples.Count < 2)
            return Array.Empty<byte>();

        try
        {
            // The trained dictionary is limited to 110 KB.
            return DictBuilder.TrainFromBuffer(samples, MaxDictionarySize);
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    // Mirror of the file-read branch: slice up to MaxSamplePerFile from the head and tail
    // of the given buffer, avoiding a per-sample copy for buffers at or under the size cap.
    private static void AddSampleFromBuffer(byte[] buf, List<byte[]> samples, ref int totalSampleBytes)
    {
        // Unlike the file branch, a small buffer is added by reference, so the caller's array ends
        // up in the sample list.
        if (buf.Length <= MaxSamplePerFile)
        {
            samples.Add(buf);
            totalSampleBytes += buf.Length;
            return;
        }

        int headLen = MaxSamplePerFile / 2;
        var head = buf.AsSpan(0, headLen).ToArray();
        samples.Add(head);
        totalSampleBytes += head.Length;
        if (totalSampleBytes >= MaxTotalSampleBytes) return;

        // The tail is the last 12,288 bytes of the buffer.
        int tailStart = buf.Length - headLen;
        var tail = buf.AsSpan(tailStart).ToArray();
        samples.Add(tail);
        totalSampleBytes += tail.Length;
    }
}
