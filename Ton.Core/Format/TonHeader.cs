using System;
using System.Collections.Generic;
using System.IO;

namespace Ton.Core.Format;

/// <summary>
/// Represents the TON archive header (64 bytes fixed + optional encryption header).
/// #  Offset  Size  Field
/// - ------  ----  -----
/// 0   0x00    4   Magic: 'TON\x01'
/// 1   0x04    2   FormatVersion (uint16 LE) = 0x0001
/// 2   0x06    4   Flags (uint32 LE)
/// 3   0x0A    1   CompressionMethod
/// 4   0x0B    1   CompressionLevel
/// 5   0x0C    8   FileTableOffset (uint64 LE)
/// 6   0x14    4   FileTableCompressedSize (uint32 LE)
/// 7   0x18    32  ArchiveChecksum (SHA-256)
/// 8   0x38    4   BlockSize (uint32 LE, default 4MB)
/// 9   0x3C    2   SplitPartNumber (uint16 LE, 0 if not split)
/// 10  0x3E    2   SplitTotalParts (uint16 LE, 0 if not split)
/// [Optional encryption extension]
/// 11  0x40    32  Salt
/// 12  0x60    12  Nonce (AES-GCM nonce)
/// 13  0x6C    16  AuthTag (AES-GCM authentication tag)
/// </summary>
public sealed class TonHeader
{
    public ushort FormatVersion { get; set; } = TonConstants.FormatVersion;
    public TonFlags Flags { get; set; }
    public CompressionMethod Method { get; set; }
    public byte CompressionLevel { get; set; } = 6;
    public ulong FileTableOffset { get; set; }
    public uint FileTableCompressedSize { get; set; }
    public byte[] ArchiveChecksum { get; set; } = new byte[TonConstants.HashSize];
    public uint BlockSize { get; set; } = TonConstants.DefaultBlockSize;
    public ushort SplitPartNumber { get; set; }
    public ushort SplitTotalParts { get; set; }

    // Encryption
    public byte[] Salt { get; set; } = Array.Empty<byte>();
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
    public byte[] AuthTag { get; set; } = Array.Empty<byte>();

    // Shared dictionary embedded in the header.
    public byte[] Dictionary { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Writes 64 fixed bytes, then the encryption fields, then the dictionary, in that order.
    /// ReadFrom and TotalHeaderSize depend on this layout.
    /// </summary>
    public void WriteTo(BinaryWriter w)
    {
        var headerStart = w.BaseStream.Position;

        // Magic (4 bytes)
        w.Write(TonConstants.Magic);
        // FormatVersion (2 bytes)
        w.Write(FormatVersion);
        // Flags (4 bytes)
        w.Write((uint)Flags);
        // Compression method (1 byte)
        w.Write((byte)Method);
        // Compression level (1 byte)
        w.Write(CompressionLevel);
        // File table offset (8 bytes)
        w.Write(FileTableOffset);
        // File table compressed size (4 bytes)
        w.Write(FileTableCompressedSize);
        // Archive checksum (32 bytes)
        w.Write(ArchiveChecksum);
        // Block size (4 bytes)
        w.Write(BlockSize);
        // Split part number (2 bytes)
        w.Write(SplitPartNumber);
        // Split total parts (2 bytes)
        w.Write(SplitTotalParts);

        // Encryption extension if flag set
        if (Flags.HasFlag(TonFlags.Encrypted))
        {
            // The lengths are not checked here; they must be 32, 12 and 16 bytes for ReadFrom to
            // stay aligned.
            w.Write(Salt);
            w.Write(Nonce);
            w.Write(AuthTag);
        }

        // Shared dictionary bytes (after encryption header if both are present)
        if (Flags.HasFlag(TonFlags.DictionaryEmbeded))
        {
            // Int32 length prefix; TotalHeaderSize counts it as 4 bytes.
            w.Write(Dictionary.Length);
            w.Write(Dictionary);
        }
    }

    public static TonHeader ReadFrom(BinaryReader r)
    {
        var magic = r.ReadBytes(4);
        if (!magic.AsSpan().SequenceEqual(TonConstants.Magic))
            throw new InvalidDataException("Not a valid TON archive (bad magic bytes).");
        // The version is read before it is checked; the field order here must match WriteTo.
        var header = new TonHeader
        {
            FormatVersion = r.ReadUInt16(),
            Flags = (TonFlags)r.ReadUInt32(),
            Method = (CompressionMethod)r.ReadByte(),
            CompressionLevel = r.ReadByte(),
            FileTableOffset = r.ReadUInt64(),
            FileTableCompressedSize = r.ReadUInt32(),
            ArchiveChecksum = r.ReadBytes(TonConstants.HashSize),
            BlockSize = r.ReadUInt32(),
            SplitPartNumber = r.ReadUInt16(),
            SplitTotalParts = r.ReadUInt16()
        };

        // Versions 0 through 2 are accepted.
        if (header.FormatVersion > TonConstants.MaxSupportedFormatVersion)
            throw new InvalidDataException($"Unsupported TON format version {header.FormatVersion}.");

        if (header.Flags.HasFlag(TonFlags.Encrypted))
        {
            header.Salt = r.ReadBytes(TonConstants.SaltSize);
            header.Nonce = r.ReadBytes(TonConstants.NonceSize);
            header.AuthTag = r.ReadBytes(TonConstants.AuthTagSize);
        }

        if (header.Flags.HasFlag(TonFlags.DictionaryEmbeded))
        {
            var dictLength = r.ReadInt32();
            // A negative length is rejected. On seekable streams, a length longer than the bytes
            // that remain is rejected too.
            if (dictLength < 0 ||
                (r.BaseStream.CanSeek && dictLength > r.BaseStream.Length - r.BaseStream.Position))
                throw new InvalidDataException($"Invalid embedded dictionary length {dictLength}.");
            header.Dictionary = r.ReadBytes(dictLength);
        }

        return header;
    }

    /// <summary>
    /// For example, encrypted with a 1000-byte dictionary gives 64 + 60 + 4 + 1000 = 1128.
    /// </summary>
    public long TotalHeaderSize()
    {
        long size = TonConstants.HeaderSize;
        if (Flags.HasFlag(TonFlags.Encrypted))
            size += TonConstants.EncryptionHeaderSize;
        if (Flags.HasFlag(TonFlags.DictionaryEmbeded))
            size += 4 + Dictionary.Length;
        return size;
    }
}
