/*
 * Builds a CLI command that takes an archive path and an optional password, runs the archive
 * reader's integrity test with its log sent to the console, and turns the outcome into a process
 * exit code.
 */
using System;
using System.CommandLine;
using Ton.Core.Archive;

namespace Ton.Cli.Commands;

/// <summary>
/// Builds the <c>ton test</c> command.
/// </summary>
public static class TestCommand
{
    /// <summary>
    /// Creates the <c>ton test</c> command.
    /// </summary>
    public static Command Create()
    {
        var archiveArg = new Argument<string>("archive", "Path to .ton archive");
        var passwordOpt = new Option<string?>(["--password", "-p"], "Password for encrypted archives");

        var cmd = new Command("test", "Verify integrity of a .ton archive")
        {
            archiveArg,
            passwordOpt
        };

        // The handler takes the invocation context so it can set the exit code directly.
        cmd.SetHandler(ctx =>
        {
            try
            {
                var parseResult = ctx.ParseResult;
                var archive = parseResult.GetValueForArgument(archiveArg);
                var password = parseResult.GetValueForOption(passwordOpt);
                // Password stays null when the option is omitted.
                var reader = new TonArchiveReader(new TonExtractOptions
                {
                    Password = password,
                    Log = Console.WriteLine
                });
                var ok = reader.TestArchive(archive);
                // A failed test and a thrown exception both give exit code 1, so scripts cannot
                // tell them apart by code alone.
                ctx.ExitCode = ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                CliSafe.ReportException(ex);
                ctx.ExitCode = 1;
            }
        });

        return cmd;
    }
}
