/*
 * Decides how to show an entry's bytes. A UTF-16 byte-order mark selects that encoding. Otherwise,
 * bytes with no zero byte are tried as strict UTF-8, and anything else falls to a hex dump capped
 * at 64 KB. It also maps a file extension to a highlighting definition for the preview editor.
 */
using System.IO;
using System.Text;
using ICSharpCode.AvalonEdit.Highlighting;

namespace WinTON;

/// <summary>Turns an entry's bytes into preview text: the text itself, or a hex dump for binary data.</summary>
internal static class ArchivePreview
{
    private const int MaxHexDumpBytes = 64 * 1024;

    internal static (string Text, bool IsHexDump) BuildPreviewString(byte[] bytes)
    {
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            return (Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2), false);
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
            return (Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2), false);
        // A zero byte marks the data as binary without trying to decode it. The strict decoder
        // throws on invalid sequences, so, for example, a lone 0xE9 byte sends the data to the hex
        // dump.
        if (Array.IndexOf(bytes, (byte)0) < 0)
        {
            try
            {
                var text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
                // Drops a leading UTF-8 byte-order mark, which decodes to U+FEFF.
                return (text.TrimStart('\uFEFF'), false);
            }
            catch (DecoderFallbackException)
            {
            }
        }
        return (HexDump(bytes), true);
    }

    /// <summary>Offset, 16 hex bytes and their ASCII per line; the first 64 KB.</summary>
    private static string HexDump(byte[] bytes)
    {
        var n = Math.Min(bytes.Length, MaxHexDumpBytes);
        var sb = new StringBuilder();
        for (int off = 0; off < n; off += 16)
        {
            sb.Append(off.ToString("X8")).Append("  ");
            for (int i = 0; i < 16; i++)
                sb.Append(off + i < n ? bytes[off + i].ToString("X2") + " " : "   ");
            sb.Append(' ');
            for (int i = off; i < Math.Min(off + 16, n); i++)
                sb.Append(bytes[i] is >= 0x20 and < 0x7F ? (char)bytes[i] : '.');
            sb.AppendLine();
        }
        if (n < bytes.Length)
            sb.AppendLine($"… {bytes.Length:N0} bytes in all; the first {n:N0} are shown.");
        return sb.ToString();
    }

    internal static IHighlightingDefinition? HighlightingForPath(string path)
        => HighlightingManager.Instance.GetDefinitionByExtension(Path.GetExtension(path));
}
