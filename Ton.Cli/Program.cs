using System.CommandLine;
using Ton.Cli.Commands;

namespace Ton.Cli;

/// <summary>The <c>ton</c> program: a root command holding <c>list</c> and <c>test</c>.</summary>
public static class Program
{
    public static RootCommand CreateRootCommand()
    {
        var root = new RootCommand("ton: lists and tests .ton archives");
        root.AddCommand(ListCommand.Create());
        root.AddCommand(TestCommand.Create());
        return root;
    }

    public static int Main(string[] args) => CreateRootCommand().Invoke(args);
}
