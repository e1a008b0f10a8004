namespace WinTON;

/// <summary>What an Explorer launch asks for (<see cref="ShellLaunch.Parse"/>).</summary>
internal enum ShellLaunchKind
{
    None,
    OpenArchive,
    AddPaths,
    ExtractDialog,
    ExtractHere
}
