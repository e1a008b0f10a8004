namespace Ton.Core.Preprocessing;

/// <summary>File kind by extension (<see cref="FileTypeDetector"/>), which picks the preprocessing.</summary>
public enum DetectedFileType
{
    Unknown,
    Text,
    Image,
    Audio,
    Video,
    CompressedArchive,
    Executable,
    Binary,
    Document
}
