/*
 * Serializes one file-table entry as a 16-bit length-prefixed UTF-8 path followed by size, hash,
 * block location, attributes and two timestamps. ReadFrom reads the same fields in the same order,
 * so any change to one method must be mirrored in the other.
 */
using System;
using System.IO;
using System.Text;

namespace Ton.Core.Format;

/// <summary>
/// Represents an entry in the TON file system metadata.
/// </summary>
public sealed class TonFileEntry
{
    public string RelativePath { get; set; } = string.Empty;
    public ulong OriginalSize { get; set; }
    public byte[] FileHash { get; set; } = Array.Empty<byte>();
    public ulong BlockOffset { get; set; }
    public uint BlockCount { get; set; }
    public uint Attributes { get; set; }
    public long CreatedUtc { get; set; }
    public long ModifiedUtc { get; set; }

    public void WriteTo(BinaryWriter w)
    {
        var pathBytes = Encoding.UTF8.GetBytes(RelativePath);
        // The length counts UTF-8 bytes, not characters; "é" counts as 2.
        w.Write((ushort)pathBytes.Length);
        w.Write(pathBytes);
        w.Write(OriginalSize);
        // The hash has no length prefix; ReadFrom takes exactly 32 bytes, so a hash of any other
        // length would shift every later field.
        w.Write(FileHash);
        w.Write(BlockOffset);
        w.Write(BlockCount);
        w.Write(Attributes);
        w.Write(CreatedUtc);
        w.Write(ModifiedUtc);
    }

    public static TonFileEntry ReadFrom(BinaryReader r)
    {
        var pathLen = r.ReadUInt16();
        var pathBytes = r.ReadBytes(pathLen);
        return new TonFileEntry
        {
            RelativePath = Encoding.UTF8.GetString(pathBytes),
            OriginalSize = r.ReadUInt64(),
            FileHash = r.ReadBytes(TonConstants.HashSize),
            BlockOffset = r.ReadUInt64(),
            BlockCount = r.ReadUInt32(),
            Attributes = r.ReadUInt32(),
            CreatedUtc = r.ReadInt64(),
            ModifiedUtc = r.ReadInt64()
        };
    }
}
