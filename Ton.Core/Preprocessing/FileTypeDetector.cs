/*
 * Maps a path's extension, ignoring case, to a DetectedFileType and decides from that type whether
 * a file counts as already compressed. Only the name is read, never the contents, so a misnamed
 * file gets whatever type its extension implies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ton.Core.Preprocessing;

namespace Ton.Core.Preprocessing;

/// <summary>
/// Detects file type by extension for choosing preprocessing strategy.
/// </summary>
public static class FileTypeDetector
{
    /// <summary>
    /// Keys include the leading dot, matching what Path.GetExtension returns. The .svg entry sits
    /// among the images but maps to Text, and extensions absent from the table become Unknown in
    /// Detect. A duplicate key added here throws while the type is being initialized, making every
    /// member unusable.
    /// </summary>
    private static readonly Dictionary<string, DetectedFileType> ExtensionMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // Text / Code
            {".txt", DetectedFileType.Text}, {".cs", DetectedFileType.Text},
            {".js", DetectedFileType.Text},  {".ts", DetectedFileType.Text},
            {".json", DetectedFileType.Text}, {".xml", DetectedFileType.Text},
            {".html", DetectedFileType.Text}, {".css", DetectedFileType.Text},
            {".md", DetectedFileType.Text},   {".yaml", DetectedFileType.Text},
            {".yml", DetectedFileType.Text},  {".csv", DetectedFileType.Text},
            {".log", DetectedFileType.Text},  {".py", DetectedFileType.Text},
            {".java", DetectedFileType.Text}, {".cpp", DetectedFileType.Text},
            {".c", DetectedFileType.Text},    {".h", DetectedFileType.Text},
            {".rs", DetectedFileType.Text},   {".go", DetectedFileType.Text},
            {".sql", DetectedFileType.Text},  {".ini", DetectedFileType.Text},
            {".cfg", DetectedFileType.Text},  {".toml", DetectedFileType.Text},
            {".sh", DetectedFileType.Text},   {".bat", DetectedFileType.Text},
            {".ps1", DetectedFileType.Text},  {".rb", DetectedFileType.Text},
            {".php", DetectedFileType.Text},  {".swift", DetectedFileType.Text},
            {".kt", DetectedFileType.Text},   {".scala", DetectedFileType.Text},
            // Images
            {".jpg", DetectedFileType.Image}, {".jpeg", DetectedFileType.Image},
            {".png", DetectedFileType.Image}, {".gif", DetectedFileType.Image},
            {".bmp", DetectedFileType.Image}, {".tiff", DetectedFileType.Image},
            {".webp", DetectedFileType.Image}, {".svg", DetectedFileType.Text},
            {".ico", DetectedFileType.Image},
            // Audio/Video
            {".mp3", DetectedFileType.Audio}, {".wav", DetectedFileType.Audio},
            {".flac", DetectedFileType.Audio}, {".aac", DetectedFileType.Audio},
            {".ogg", DetectedFileType.Audio}, {".wma", DetectedFileType.Audio},
            {".mp4", DetectedFileType.Video}, {".mkv", DetectedFileType.Video},
            {".avi", DetectedFileType.Video}, {".mov", DetectedFileType.Video},
            {".wmv", DetectedFileType.Video}, {".webm", DetectedFileType.Video},
            // Already compressed
            {".zip", DetectedFileType.CompressedArchive},
            {".rar", DetectedFileType.CompressedArchive},
            {".7z", DetectedFileType.CompressedArchive},
            {".gz", DetectedFileType.CompressedArchive},
            {".bz2", DetectedFileType.CompressedArchive},
            {".xz", DetectedFileType.CompressedArchive},
            {".zst", DetectedFileType.CompressedArchive},
            {".ton", DetectedFileType.CompressedArchive},
            // Executables
            {".exe", DetectedFileType.Executable}, {".dll", DetectedFileType.Executable},
            {".so", DetectedFileType.Executable},  {".dylib", DetectedFileType.Executable},
            {".lib", DetectedFileType.Executable},
            // Console-specific executable formats
            {".xex", DetectedFileType.Executable}, {".xexp", DetectedFileType.Executable},
            {".gsc", DetectedFileType.Executable}, {".xbe", DetectedFileType.Executable},
            // Binary blobs
            {".bin", DetectedFileType.Binary}, {".hex", DetectedFileType.Binary},
            {".rom", DetectedFileType.Binary}, {".img", DetectedFileType.Binary},
            {".dat", DetectedFileType.Binary}, {".elf", DetectedFileType.Binary},
            {".self", DetectedFileType.Binary}, {".sprx", DetectedFileType.Binary},
            {".prx", DetectedFileType.Binary},
            // Documents
            {".pdf", DetectedFileType.Document}, {".docx", DetectedFileType.Document},
            {".xlsx", DetectedFileType.Document}, {".pptx", DetectedFileType.Document},
        };

    /// <summary>
    /// Detects the file type by examining its extension.
    /// </summary>
    public static DetectedFileType Detect(string filePath)
    {
        // Only the last extension counts: a name such as archive.tar.gz yields .gz, and a name
        // with no dot or a trailing dot yields an empty string.
        var ext = Path.GetExtension(filePath);
        // A null path also ends here, since Path.GetExtension returns null for null input.
        if (string.IsNullOrEmpty(ext)) return DetectedFileType.Unknown;
        // Example: "Report.JSON" gives ".JSON", which matches ".json" under the ordinal
        // ignore-case comparer and returns Text.
        return ExtensionMap.TryGetValue(ext, out var t) ? t : DetectedFileType.Unknown;
    }

    /// <summary>
    /// Returns whether the file type is already compressed (skip preprocessing).
    /// </summary>
    public static bool IsAlreadyCompressed(string filePath)
    {
        // Executable, Binary, Document, Text and Unknown types all fall through to false below, so
        // a .dll, .pdf or .docx stays eligible for preprocessing. The extension test after this
        // line lowercases first, so .BMP and .Wav are exempted too.
        var type = Detect(filePath);
        // PNG and the other image and audio types count as compressed here, so PrepareBlock does
        // not filter them; raw BMP and WAV are left to their row and sample filters.
        if (Path.GetExtension(filePath).ToLowerInvariant() is ".bmp" or ".wav")
            return false;
        // Image, Audio, Video and CompressedArchive return true, which covers .png, .jpg, .mp3,
        // .flac, .mp4, .zip and .ton among others. A path without an extension is Unknown and
        // returns false.
        return type is DetectedFileType.Image or DetectedFileType.Audio
                    or DetectedFileType.Video or DetectedFileType.CompressedArchive;
    }
}
