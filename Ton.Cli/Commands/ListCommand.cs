/*
 * Builds the "list" command, which reads a .ton archive's entry table through TonArchiveReader and
 * prints one left-aligned row per entry with size, local modification time and path, plus hash and
 * block details when verbose. The handler keeps a running total of original sizes for the footer.
 * An error on a single entry is reported and the loop moves on to the next entry. Any other error
 * ends the listing. Both kinds of error set exit code 1.
 */
using System.CommandLine;
using Ton.Core.Archive;
using Ton.Core.Format;

namespace Ton.Cli.Commands;

public static class ListCommand
{
    public static Command Create()
    {
        var archiveArg = new Argument<string>("archive", "Path to .ton archive");
        var passwordOpt = new Option<string?>(
            new[] { "--password", "-p" }, "Password for encrypted archives");
        var verboseOpt = new Option<bool>(
            new[] { "--verbose", "-v" }, "Show detailed info");

        var cmd = new Command("list", "List contents of a .ton archive");
        cmd.Add(archiveArg);
        cmd.Add(passwordOpt);
        cmd.Add(verboseOpt);

        cmd.SetHandler(ctx =>
        {
            try
            {
                var parseResult = ctx.ParseResult;
                var archivePath = parseResult.GetValueForArgument(archiveArg);
                var password = parseResult.GetValueForOption(passwordOpt);
                var verbose = parseResult.GetValueForOption(verboseOpt);

                // Password stays null when the option is omitted. Reader log messages go straight
                // to stdout, so they can appear between the table rows.
                var options = new TonExtractOptions
                {
                    Password = password,
                    Log = static msg => Console.WriteLine(msg)
                };

                var reader = new TonArchiveReader(options);
                var entries = reader.ListArchive(archivePath);

                Console.WriteLine($"{"Size",-15} {"Modified",-20} Path");
                Console.WriteLine(new string('-', 70));

                long totalSize = 0;
                foreach (var entry in entries)
                {
                    try
                    {
                        var size = TonArchiveWriter.FormatSize((long)entry.OriginalSize);
                        // ModifiedUtc is read as DateTime ticks. Zero is shown as stripped instead
                        // of being printed as the year 0001.
                        var modified = entry.ModifiedUtc == 0
                            ? "(stripped)"
                            : new DateTime(entry.ModifiedUtc, DateTimeKind.Utc)
                                .ToLocalTime()
                                .ToString("yyyy-MM-dd HH:mm:ss");
                        Console.WriteLine($"{size,-15} {modified,-20} {entry.RelativePath}");
                        totalSize += (long)entry.OriginalSize;

                        if (verbose)
                        {
                            // The hash is printed as lowercase hex, so bytes 0xAB 0x01 appear as
                            // "ab01".
                            Console.WriteLine($"  Hash: {Convert.ToHexString(entry.FileHash).ToLowerInvariant()}");
                            Console.WriteLine($"  Blocks: {entry.BlockCount}, Offset: {entry.BlockOffset}");
                        }
                    }
                    catch (Exception ex)
                    {
                        CliSafe.ReportException(ex, "Error listing entry: " + entry.RelativePath);
                        ctx.ExitCode = 1;
                    }
                }

                Console.WriteLine(new string('-', 70));
                Console.WriteLine($"{entries.Count} file(s), {TonArchiveWriter.FormatSize(totalSize)} total");
            }
            catch (Exception ex)
            {
                CliSafe.ReportException(ex, null);
                ctx.ExitCode = 1;
            }
        });

        return cmd;
    }
}
