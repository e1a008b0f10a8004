/*
 * Runs the command-line program's Main in process against archives made with the writer, and
 * checks exit codes and printed text. The Ton helper swaps Console.Out and Console.Error for
 * string writers around each call, and the Console collection stops these tests from running in
 * parallel with others that touch the process-wide console.
 */
using Ton.Core.Archive;
using Ton.Core.Format;

namespace Ton.Tests;

[Collection("Console")]
public class CliTests : IDisposable
{
    private readonly TempTree _tree = new();

    public void Dispose() => _tree.Dispose();

    private string Create(string? password = null)
    {
        var path = Path.Combine(_tree.Root, "cli.ton");
        new TonArchiveWriter(new TonCompressOptions { Method = CompressionMethod.Zstd, Password = password })
            .CreateArchive(path, [_tree.Data]);
        return path;
    }

    private static (int Code, string Out, string Err) Ton(params string[] args)
    {
        // The originals are put back in finally, even if Main throws.
        var (stdout, stderr) = (Console.Out, Console.Error);
        var o = new StringWriter();
        var e = new StringWriter();
        Console.SetOut(o);
        Console.SetError(e);
        try
        {
            return (global::Ton.Cli.Program.Main(args), o.ToString(), e.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public void List_PrintsEveryEntryWithSizeTimeAndTotal()
    {
        var (code, output, _) = Ton("list", Create());
        Assert.Equal(0, code);
        // blob.bin is 90,000 bytes, which is 87.9 KB in binary units.
        Assert.Contains("87.9 KB", output.Split('\n').Single(l => l.EndsWith("data/blob.bin")));
        Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\s+data/sub/code\.cs", output);
        // TempTree holds five files.
        Assert.Contains("5 file(s), ", output);
    }

    [Fact]
    public void List_EncryptedWithoutPassword_ReportsErrorAndExits1()
    {
        var archive = Create("pw");
        var (code, output, error) = Ton("list", archive);
        Assert.Equal(1, code);
        Assert.StartsWith("Error: Archive is encrypted", error);
        // On failure no listing total reaches stdout.
        Assert.DoesNotContain("total", output);
        Assert.Equal(0, Ton("list", archive, "-p", "pw").Code);
    }

    [Fact]
    public void Test_SaysOkOrFailedWithExitCode()
    {
        var archive = Create("pw");
        var ok = Ton("test", archive, "--password", "pw");
        Assert.Equal(0, ok.Code);
        Assert.Contains("Archive OK: 5 file(s)", ok.Out);
        var wrong = Ton("test", archive, "--password", "nope");
        Assert.Equal(1, wrong.Code);
        Assert.Contains("Archive FAILED: Incorrect password.", wrong.Out);
        var bytes = File.ReadAllBytes(archive);
        // With half the archive cut away, test must exit with code 1.
        File.WriteAllBytes(archive, bytes[..(bytes.Length / 2)]);
        Assert.Equal(1, Ton("test", archive, "-p", "pw").Code);
    }
}
