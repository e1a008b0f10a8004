/*
 * Reverses lexicon tokenization on a file's bytes, and defines the JSON key formats and path rules
 * that go with it. The decoder reads two JSON keys, a word list and a pattern list. It undoes the
 * pattern rounds from last to first, then the word substitutions from the longest word down, and
 * every replacement is a single left-to-right byte scan. Reserved key paths pass through
 * untouched. The filter decides which real, not already compressed files feed text mining and
 * which feed byte-level mining.
 */
using System.Text.Json.Serialization;

namespace Ton.Core.Preprocessing.Lexicon;

/// <summary>Virtual in-tar path keys for reserved metadata blobs.</summary>
public static class LexiconConstants
{
    public const string WordKeyRelativePath = "filewordlist.key";
    public const string PatternKeyRelativePath = "filepatternlist.key";
    /// <summary>
    /// Virtual paths are plain strings that start with this backslash prefix. The check is ordinal,
    /// so case must match exactly.
    /// </summary>
    public const string VirtualPrefix = "\\\\lexicon\\";

    /// <summary>
    /// Both token start characters lie in the Unicode private use area, which ordinary text rarely
    /// contains.
    /// </summary>
    public const char WordTokenStart = '\uF000';
    public const char PatternTokenStart = '\uE000';

    public static bool IsVirtualPath(string fullPath) =>
        fullPath.StartsWith(VirtualPrefix, StringComparison.Ordinal);

    public static string VirtualPathFor(string relativePath) => VirtualPrefix + relativePath;

    /// <summary>
    /// Compares against forward-slash names, so RestoreOriginal turns backslashes into slashes
    /// before calling this.
    /// </summary>
    public static bool IsReservedRelativePath(string relativePath) =>
        relativePath.Equals(WordKeyRelativePath, StringComparison.Ordinal) ||
        relativePath.Equals(PatternKeyRelativePath, StringComparison.Ordinal);
}

/// <summary>Decodes byte-swapped lexicon streams back to raw content (still preprocessed).</summary>
public static class LexiconDecoder
{
    /// <summary>
    /// Case-insensitive matching lets a short key such as "w" also match "W".
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static byte[] RestoreOriginal(
        ReadOnlySpan<byte> afterPreprocessReverse,
        string relativePath,
        ReadOnlySpan<byte> wordKeyUtf8,
        ReadOnlySpan<byte> patternKeyUtf8)
    {
        // Key blobs come back byte for byte, and no JSON is parsed for them.
        if (LexiconConstants.IsReservedRelativePath(relativePath.Replace('\\', '/')))
            return afterPreprocessReverse.ToArray();

        // A JSON literal null deserializes to null, so an empty list stands in; malformed JSON
        // throws instead.
        var wl = System.Text.Json.JsonSerializer.Deserialize<LexiconWordListFile>(wordKeyUtf8, JsonOpts)
                 ?? new LexiconWordListFile();
        var pl = System.Text.Json.JsonSerializer.Deserialize<LexiconPatternListFile>(patternKeyUtf8, JsonOpts)
                 ?? new LexiconPatternListFile();

        var cur = afterPreprocessReverse.ToArray();

        // Undo pattern tokenization in reverse order (last pattern first).
        for (var i = pl.Rounds.Count - 1; i >= 0; i--)
        {
            var row = pl.Rounds[i];
            // Both pattern and token are base64 strings, so arbitrary bytes survive the JSON.
            var literal = Convert.FromBase64String(row.Pattern);
            var token = Convert.FromBase64String(row.Token);
            cur = ReplaceAllNonOverlappingBytes(cur, token, literal);
        }

        // Undo word tokenization (longest source first).
        foreach (var e in wl.Words.OrderByDescending(x => x.Word.Length))
        {
            // Entries with an empty word or token are skipped.
            if (string.IsNullOrEmpty(e.Token) || string.IsNullOrEmpty(e.Word))
                continue;
            var token = System.Text.Encoding.UTF8.GetBytes(e.Token);
            var literal = System.Text.Encoding.UTF8.GetBytes(e.Word);
            cur = ReplaceAllNonOverlappingBytes(cur, token, literal);
        }

        return cur;
    }

    /// <summary>
    /// Scans left to right and never rescans inserted bytes. For example, data 1,2,1,2,1 with
    /// needle 1,2,1 and insert 9 matches at 0 and jumps to 3, where too few bytes remain, so the
    /// tail 2,1 is copied and the result is 9,2,1.
    /// </summary>
    private static byte[] ReplaceAllNonOverlappingBytes(byte[] data, ReadOnlySpan<byte> needle, ReadOnlySpan<byte> insert)
    {
        if (needle.Length == 0)
            return data;

        // The capacity is only a starting hint; the stream grows as needed.
        using var ms = new MemoryStream(Math.Max(data.Length, data.Length - needle.Length + insert.Length));
        var p = 0;
        while (p <= data.Length - needle.Length)
        {
            if (data.AsSpan(p, needle.Length).SequenceEqual(needle))
            {
                ms.Write(insert);
                p += needle.Length;
            }
            else
            {
                ms.WriteByte(data[p]);
                p++;
            }
        }

        // The last needle.Length - 1 bytes can't start a match, so they are copied through as is.
        while (p < data.Length)
            ms.WriteByte(data[p++]);

        return ms.ToArray();
    }
}

/// <summary>JSON `.key` payload for tokenized word substitutions.</summary>
public sealed class LexiconWordListFile
{
    /// <summary>
    /// The version defaults to 1, and RestoreOriginal never reads it.
    /// </summary>
    [JsonPropertyName("v")] public int Version { get; set; } = 1;
    [JsonPropertyName("w")] public List<LexiconWordEntry> Words { get; set; } = new();
}

public sealed class LexiconWordEntry
{
    /// <summary>
    /// Word is the literal text and Token its replacement; both are compared as UTF-8 bytes when
    /// decoding.
    /// </summary>
    [JsonPropertyName("s")] public string Word { get; set; } = "";
    [JsonPropertyName("t")] public string Token { get; set; } = "";
}

public sealed class LexiconPatternListFile
{
    [JsonPropertyName("v")] public int Version { get; set; } = 1;
    [JsonPropertyName("r")] public List<LexiconPatternRound> Rounds { get; set; } = new();
}

public sealed class LexiconPatternRound
{
    /// <summary>
    /// Unlike word entries, both fields here hold base64.
    /// </summary>
    [JsonPropertyName("p")] public string Pattern { get; set; } = "";
    [JsonPropertyName("k")] public string Token { get; set; } = "";
}

/// <summary>Which source files participate in word/pattern lexicon mining.</summary>
public static class LexiconPatternFileFilter
{
    /// <summary>
    /// Only text files qualify; virtual and already-compressed paths are rejected before type
    /// detection.
    /// </summary>
    public static bool IsTextPatternSource(string fullPath)
    {
        if (LexiconConstants.IsVirtualPath(fullPath))
            return false;
        if (FileTypeDetector.IsAlreadyCompressed(fullPath))
            return false;
        return FileTypeDetector.Detect(fullPath) == DetectedFileType.Text;
    }

    /// <summary>
    /// Opaque binaries get byte-level lexicon mining.
    /// Virtual, already-compressed and text inputs return false.
    /// </summary>
    public static bool IsBinaryPatternSource(string fullPath)
    {
        if (LexiconConstants.IsVirtualPath(fullPath))
            return false;
        if (FileTypeDetector.IsAlreadyCompressed(fullPath))
            return false;

        var ft = FileTypeDetector.Detect(fullPath);
        if (ft == DetectedFileType.Text)
            return false;

        // Any other type, such as Image or Audio, returns false, so such files join neither text
        // nor binary mining.
        return ft is DetectedFileType.Unknown or DetectedFileType.Binary or DetectedFileType.Executable or
            DetectedFileType.Document;
    }
}
