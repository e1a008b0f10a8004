using System;
using System.Collections.Generic;
using System.IO;

namespace Ton.Core.Deduplication;

/// <summary>
/// Chunk produced by the FastCDC algorithm.
/// </summary>
public sealed class DataChunk
{
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public long Offset { get; set; }
    public int Length { get; set; }
}

/// <summary>
/// FastCDC (Fast Content-Defined Chunking) implementation.
/// Uses a rolling Gear hash to find natural chunk boundaries, enabling
/// efficient deduplication of archives containing similar or redundant files.
/// </summary>
public sealed class FastCdcChunker
{
    private readonly int _minSize;
    private readonly int _avgSize;
    private readonly int _maxSize;
    private readonly uint _maskSmall;
    private readonly uint _maskLarge;

    // Pre-computed Gear hash table (256 pseudo-random values)
    private static readonly uint[] GearTable = CreateGearTable();

    /// <summary>
    /// Creates a new FastCDC chunker with the specified size bounds.
    /// </summary>
    /// <param name="minSize">Minimum chunk size in bytes.</param>
    /// <param name="avgSize">Average chunk size in bytes.</param>
    /// <param name="maxSize">Maximum chunk size in bytes.</param>
    public FastCdcChunker(int minSize = 16_384, int avgSize = 65_536, int maxSize = 262_144)
    {
        _minSize = minSize;
        _avgSize = avgSize;
        _maxSize = maxSize;
        // With the default avgSize 65536, bits = 16, so maskSmall has 17 low bits and maskLarge
        // has 15.
        var bits = (int)Math.Round(Math.Log2(avgSize));
        _maskSmall = (1u << (bits + 1)) - 1; // more bits = stricter boundary = fewer chunks
        _maskLarge = (1u << (bits - 1)) - 1; // fewer bits = looser boundary = more chunks
    }

    /// <summary>
    /// Splits the input stream into content-defined chunks.
    /// </summary>
    /// <param name="stream">Input stream to chunk.</param>
    /// <returns>Enumerable of chunks with their data and positions.</returns>
    public IEnumerable<DataChunk> Chunk(Stream stream)
    {
        // The read fills the buffer up to its full length, so it can hold maxSize bytes plus 8192
        // more.
        var buffer = new byte[_maxSize + 8192]; // extra room for lookahead
        int bufferUsed = 0;
        long streamOffset = 0;
        int read;

        do
        {
            read = stream.Read(buffer, bufferUsed, buffer.Length - bufferUsed);
            int available = bufferUsed + read;

            if (available == 0)
                yield break;

            int pos = 0;
            while (pos < available)
            {
                int remaining = available - pos;
                // Fewer than maxSize bytes remain mid-stream; they are shifted to the front and
                // the buffer is refilled, so a cut is never placed at the buffer end. At end of
                // stream, small tails are still chunked.
                if (remaining < _maxSize && read > 0)
                    break; // need more data before finding boundary

                // Chunk boundaries depend only on the bytes from pos onward, so content inserted
                // earlier in the data does not move later cuts.
                var chunkLen = CutPoint(buffer.AsSpan(pos, Math.Min(remaining, _maxSize)));
                var chunkData = new byte[chunkLen];
                Buffer.BlockCopy(buffer, pos, chunkData, 0, chunkLen);

                yield return new DataChunk
                {
                    Data = chunkData,
                    Offset = streamOffset + pos,
                    Length = chunkLen
                };

                pos += chunkLen;
            }

            streamOffset += pos;
            // Leftover bytes move to the front, and streamOffset advances only by the bytes
            // already emitted.
            bufferUsed = available - pos;
            if (bufferUsed > 0)
                Buffer.BlockCopy(buffer, pos, buffer, 0, bufferUsed);

        } while (read > 0);

        // Flush remaining buffer as last chunk
        if (bufferUsed > 0)
        {
            var lastChunk = new byte[bufferUsed];
            Buffer.BlockCopy(buffer, 0, lastChunk, 0, bufferUsed);
            yield return new DataChunk { Data = lastChunk, Offset = streamOffset, Length = bufferUsed };
        }
    }

    private int CutPoint(ReadOnlySpan<byte> data)
    {
        // A window of minSize bytes or fewer becomes a single chunk as it is.
        if (data.Length <= _minSize)
            return data.Length;

        int limit = Math.Min(data.Length, _maxSize);
        uint hash = 0;
        // Hashing starts at minSize, so a cut is never placed before minSize + 1 bytes.
        int i = _minSize;

        // Phase 1: use strict mask until avg size
        int strictEnd = Math.Min(_avgSize, limit);
        for (; i < strictEnd; i++)
        {
            // The shift ages out older bytes, so the low bits depend mostly on the last 32 bytes.
            hash = (hash << 1) + GearTable[data[i]];
            if ((hash & _maskSmall) == 0)
                return i + 1; // +1 because we're checking boundary AFTER processing byte i
        }

        // Phase 2: use lenient mask from avgSize to maxSize
        for (; i < limit; i++)
        {
            hash = (hash << 1) + GearTable[data[i]];
            if ((hash & _maskLarge) == 0)
                return i + 1;
        }

        return limit; // hit max size
    }

    private static uint[] CreateGearTable()
    {
        // Pseudo-random values for Gear hash (deterministic, fixed seed)
        uint[] table = new uint[256];
        // A fixed seed keeps the table the same across runs, which keeps chunk boundaries stable.
        // It also relies on Random staying the same for a given seed.
        var rng = new Random(0x47454152);
        for (int i = 0; i < 256; i++)
            table[i] = (uint)rng.Next();
        return table;
    }
}
