using Ton.Core.Preprocessing;

namespace Ton.Core.Preprocessing.Lexicon;

/// <summary>
/// Ensures the word-lexicon pass runs only on real plain-text files (declared extension and content match).
/// </summary>
public static class LexiconTextFilter
{
    /// <summary>
    /// A file is eligible only when it is not a virtual path, not already compressed, and its
    /// detected content type is text.
    /// </summary>
    public static bool IsWordPassEligible(string filePath)
    {
        if (LexiconConstants.IsVirtualPath(filePath))
        {
            return false;
        }

        // Already-compressed files are rejected before content detection, so detection never
        // decides for them.
        if (FileTypeDetector.IsAlreadyCompressed(filePath))
        {
            return false;
        }

        return FileTypeDetector.Detect(filePath) == DetectedFileType.Text;
    }
}
