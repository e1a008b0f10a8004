// Does the Compress dialog's part: archives the given paths with the dialog's default options,
// then tests the archive with the reader.
// Usage: dotnet run --project examples/CompressExample -- out.ton path [path...]
using Ton.Core.Archive;
using Ton.Core.Format;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: CompressExample <out.ton> <path> [<path>...]");
    return 2;
}

var options = new TonCompressOptions
{
    Method = CompressionMethod.Auto,
    Level = 6,
    StrategyProfile = ArchiveCompressionStrategyProfile.Automatic,
    EnableLexiconPipeline = true,
    Recursive = true,
    Log = Console.WriteLine
};
new TonArchiveWriter(options).CreateArchive(args[0], args[1..]);

var ok = new TonArchiveReader(new TonExtractOptions { Log = Console.WriteLine }).TestArchive(args[0]);
return ok ? 0 : 1;
