/*
 * Drives the main window of a TON archive manager: it lists an opened archive as a folder tree,
 * previews single entries, and runs compress, extract and test jobs through the Ton.Core reader
 * and writer. Launch arguments are handled first, as a shell verb. In verb-only mode the window
 * stays hidden, and the app shuts down when the verb ends unless a later step shows the window.
 * Opening an archive fills _archiveEntries and _password, which the view, filter, selection,
 * statistics and extract helpers read. Long jobs go through RunArchiveOperationAsync, which admits
 * one job at a time and reports progress back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ton.Core.Archive;
using Ton.Core.Format;
using Ton.Core.Preprocessing.Lexicon;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace WinTON;

public partial class MainWindow : Window
{
    /// <summary>
    /// Arguments passed at launch, never null because the constructor replaces null with an empty
    /// array. ShellLaunch parses them in HandleShellLaunchAsync, and any non-empty array stops
    /// TryOpenLastArchiveOnStartupAsync from reopening the last archive.
    /// </summary>
    private readonly string[] _launchArgs;
    /// <summary>
    /// Path of the archive that is open, or null when none is. Most commands check it first and
    /// stop with a message when it is empty. OpenArchiveAsync sets it only after a listing
    /// succeeds, and CloseArchive clears it.
    /// </summary>
    private string? _archivePath;
    /// <summary>
    /// Password that last opened or extracted the archive. It is replaced only after an operation
    /// with a new password succeeds, so a failed or cancelled prompt keeps the previous value. The
    /// background readers for preview, test, info and image preview reuse it.
    /// </summary>
    private string? _password;
    /// <summary>
    /// Set the first time Loaded runs, so shell launch handling and the startup reopen happen once
    /// for this window.
    /// </summary>
    private bool _launchHandled;
    /// <summary>
    /// Cancellation source for the preview load in flight. SelectionChanged cancels and disposes it
    /// before it starts another load, so a slow read of an earlier row cannot overwrite the preview
    /// of the row now selected.
    /// </summary>
    private CancellationTokenSource? _previewLoadCts;
    /// <summary>
    /// Job gate used with Interlocked: 0 means idle and 1 means a compress or extract is running.
    /// RunArchiveOperationAsync moves it from 0 to 1 on entry and back to 0 in its finally block.
    /// </summary>
    private int _archiveJobActive;
    /// <summary>
    /// True when the launch arguments ask only for a shell verb. The window then stays hidden,
    /// dialogs get no owner, and HandleShellLaunchAsync shuts the app down when the verb ends.
    /// </summary>
    private readonly bool _verbOnlyUi;
    /// <summary>
    /// Settings loaded at construction and reloaded only when the settings dialog closes with OK.
    /// The upload, email, preview cap, overwrite, reopen and auto-test choices are all read from
    /// this copy.
    /// </summary>
    private AppSettings _appSettings;
    /// <summary>
    /// Set once a shell Add has finished and the window is shown, so the finally block of
    /// HandleShellLaunchAsync does not shut down the process the user now works in.
    /// </summary>
    private bool _suppressShellShutdown;
    /// <summary>
    /// Entries of the open archive as the reader listed them. Only the UI thread changes this list.
    /// Browsing, filtering, statistics and selection expansion each scan it in full.
    /// </summary>
    private readonly List<TonFileEntry> _archiveEntries = new();
    /// <summary>
    /// Folder being browsed, kept with forward slashes and no leading or trailing slash. Empty
    /// means the archive root.
    /// </summary>
    private string _browsePath = "";
    /// <summary>
    /// Rows bound to FileGrid for the current folder. RefreshBrowseView clears and refills this
    /// collection on each refresh.
    /// </summary>
    private readonly ObservableCollection<ArchiveBrowserRow> _rows = new();
    /// <summary>
    /// Substring list filter. ApplyListFilter leaves at most one of this and _listFilterRegex set.
    /// </summary>
    private string? _listFilterSubstring;
    /// <summary>
    /// Regex list filter parsed from the slash syntax. When it is set, ListFilterMatchesPath uses
    /// it and ignores the substring.
    /// </summary>
    private Regex? _listFilterRegex;
    /// <summary>
    /// Re-entry guard. ApplyPreviewVisibility sets both toggles, which raises their Checked and
    /// Unchecked handlers again, and while this flag is true those handlers return at once.
    /// </summary>
    private bool _previewVisibilitySync;
    /// <summary>
    /// The same re-entry guard, for the log panel toggles that ApplyLogVisibility sets.
    /// </summary>
    private bool _logVisibilitySync;

    public MainWindow(string[]? launchArgs = null)
    {
        // Replacing null with an empty array means later parsing and the Length check in the
        // startup reopen need no null test.
        _launchArgs = launchArgs ?? System.Array.Empty<string>();
        _verbOnlyUi = ShellLaunch.IsVerbOnlyUi(_launchArgs);
        _appSettings = AppSettingsStore.Load();
        // Settings are loaded before InitializeComponent. The taskbar flags are set before the
        // window is first shown, so a hidden verb-only window gets no taskbar button.
        InitializeComponent();
        if (_verbOnlyUi)
        {
            ShowInTaskbar = false;
            ShowActivated = false;
        }
        // The menu item and the toolbar checkbox for the log both call ApplyLogVisibility through
        // their handlers. The preview toggles below are wired the same way.
        MenuShowLog.Checked += LogVisibility_MenuChanged;
        MenuShowLog.Unchecked += LogVisibility_MenuChanged;
        LogShowCheck.Checked += LogVisibility_CheckChanged;
        LogShowCheck.Unchecked += LogVisibility_CheckChanged;
        MenuShowPreview.Checked += PreviewVisibility_MenuChanged;
        MenuShowPreview.Unchecked += PreviewVisibility_MenuChanged;
        PreviewShowCheck.Checked += PreviewVisibility_ToolbarChanged;
        PreviewShowCheck.Unchecked += PreviewVisibility_ToolbarChanged;
        // The grid is bound to the shared collection once, so RefreshBrowseView only has to clear
        // and refill _rows.
        FileGrid.ItemsSource = _rows;
        // Runs after the handlers are attached. The sync flag keeps the Checked event this raises
        // from calling ApplyLogVisibility a second time.
        ApplyLogVisibility(_appSettings.StartWithLogVisible);
        // Link detection for web and email addresses is turned off, so previewed archive text is
        // never turned into clickable links.
        PreviewEditor.Options.EnableHyperlinks = false;
        PreviewEditor.Options.EnableEmailHyperlinks = false;
        // F3 is caught on the editor itself, so find next and find previous work while the editor
        // has focus.
        PreviewEditor.PreviewKeyDown += PreviewEditor_PreviewKeyDown;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // Hides the window again once its source is initialised, so a verb-only launch stays
        // invisible even though the window is being shown.
        base.OnSourceInitialized(e);
        if (_verbOnlyUi)
        {
            Hide();
            ShowInTaskbar = false;
            ShowActivated = false;
        }
    }

    /// <summary>Use the same themed chrome as the main window instead of native <see cref="MessageBox"/>.</summary>
    private void ShowTonMessage(string message, string caption, MessageBoxImage image = MessageBoxImage.Information)
    {
        // Maps the MessageBox icon to a themed severity. Any other icon, including None, falls
        // back to Information.
        MessageSeverity sev = image switch
        {
            MessageBoxImage.Error => MessageSeverity.Error,
            MessageBoxImage.Warning => MessageSeverity.Warning,
            MessageBoxImage.Question => MessageSeverity.Question,
            _ => MessageSeverity.Information
        };
        ThemedMessage.Show(DialogOwnerWindow, message, caption, sev);
    }

    /// <summary>
    /// Owner for themed dialogs. It is this window only when the window is visible and not in
    /// verb-only mode; otherwise it is null, so no dialog is tied to a hidden window.
    /// </summary>
    private Window? DialogOwnerWindow => !_verbOnlyUi && IsVisible ? this : null;

    private void AttachDialogOwner(Window dialog)
    {
        // With no visible owner, the dialog is centred on the screen and gets its own taskbar
        // button, so it can still be found while the main window is hidden.
        if (_verbOnlyUi || !IsVisible)
        {
            dialog.Owner = null;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowInTaskbar = true;
            return;
        }

        dialog.Owner = this;
    }

    private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can be raised more than once, and this flag limits launch handling to the first
        // time.
        if (_launchHandled)
            return;
        _launchHandled = true;
        if (_verbOnlyUi)
        {
            Hide();
            ShowInTaskbar = false;
        }

        // The first-run window is skipped in verb-only mode, so a shell verb goes straight to its
        // own dialog.
        if (!_verbOnlyUi)
            TryShowFirstLaunchJoke();

        // The shell verb runs first. The reopen that follows checks _archivePath and the launch
        // arguments, so it does nothing after a verb has opened an archive or whenever arguments
        // were passed.
        await HandleShellLaunchAsync();
        await TryOpenLastArchiveOnStartupAsync();
    }

    /// <summary>
    /// Flag file under Local AppData that marks the first-run window as shown.
    /// </summary>
    private static string FirstLaunchJokeFlagPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WinTON",
            "first_run_joke_shown.txt");

    /// <summary>
    /// Shows FirstRunJokeWindow modally, then writes a flag file. A flag at either of the two paths
    /// under Local AppData stops the window from showing.
    /// </summary>
    private void TryShowFirstLaunchJoke()
    {
        try
        {
            var path = FirstLaunchJokeFlagPath;
            var legacyPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TON Archive",
                "first_run_joke_shown.txt");
            if (File.Exists(path) || File.Exists(legacyPath))
                return;
            var win = new FirstRunJokeWindow { Owner = this };
            win.ShowDialog();
            // The flag folder is created when needed. If creating the folder or writing the flag
            // throws, the catch swallows the error, and the window shows again at the next start.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, "1");
        }
        catch
        {
            // ignore corrupt paths / permissions
        }
    }

    /// <summary>
    /// Parses the launch arguments into a verb and a path list, then runs that verb. OpenArchive,
    /// ExtractDialog and ExtractHere need at least one path and use only the first one. AddPaths
    /// runs even with no paths and then reaches the warning in RunShellAddPathsAsync.
    /// </summary>
    private async Task HandleShellLaunchAsync()
    {
        try
        {
            var (kind, paths) = ShellLaunch.Parse(_launchArgs);
            // Extract verbs hide the window again before any dialog appears.
            if (_verbOnlyUi && kind is ShellLaunchKind.ExtractHere or ShellLaunchKind.ExtractDialog)
                Hide();

            switch (kind)
            {
                case ShellLaunchKind.OpenArchive when paths.Count > 0:
                    await OpenArchiveAsync(paths[0]);
                    break;
                case ShellLaunchKind.AddPaths:
                    if (_verbOnlyUi)
                    {
                        // In verb-only mode the paths go through
                        // ShellAddLaunchCoordinator.CollectAsync. An instance that is not the
                        // leader stops here. The leader continues with the paths the coordinator
                        // returns.
                        var coordinated = await ShellAddLaunchCoordinator.CollectAsync(paths);
                        if (!coordinated.IsLeader)
                            break;
                        paths = coordinated.Paths;
                    }
                    await RunShellAddPathsAsync(paths);
                    break;
                case ShellLaunchKind.ExtractDialog when paths.Count > 0:
                    await OpenArchiveAsync(paths[0], thenShowExtract: true);
                    break;
                case ShellLaunchKind.ExtractHere when paths.Count > 0:
                    await ExtractHereAsync(paths[0], suppressSuccessDialog: _verbOnlyUi);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure in the verb is shown as a themed error. In verb-only mode the dialog
            // owner is null, so the message appears on its own.
            ShowTonMessage(GuiFeedback.FormatException(ex), "WinTON", MessageBoxImage.Error);
        }
        finally
        {
            // A verb-only process exits with code 0 when its verb ends, whether the verb
            // succeeded, failed or was cancelled. The only exception is when RunShellAddPathsAsync
            // has shown the window and set _suppressShellShutdown.
            if (_verbOnlyUi && !_suppressShellShutdown)
                Application.Current.Shutdown(0);
        }
    }

    /// <summary>
    /// Shell Add flow. It shows the compress dialog for the Explorer paths, asks before replacing
    /// an existing archive if the settings say so, compresses, and on success brings the hidden
    /// window forward. The archive is opened here, after Show, because RunCompressAsync skips that
    /// step in shell flow.
    /// </summary>
    private async Task RunShellAddPathsAsync(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            // The owner is null because this runs from the shell, and the window may be hidden.
            ThemedMessage.Show(null,
                "No valid files or folders were received from Explorer for Add to WinTON archive.\n\n" +
                "Select items again and retry from the context menu.",
                "WinTON",
                MessageSeverity.Warning);
            return;
        }

        // loadShellProfile: true starts the compress dialog from the shell profile. The toolbar Add
        // passes false.
        var win = new CompressWindow(paths, loadShellProfile: true);
        AttachDialogOwner(win);
        win.ShowActivated = true;
        // Cancelling the dialog, or closing it without a result, ends the flow. The caller's
        // finally block then shuts the verb-only app down.
        if (win.ShowDialog() != true || win.Result is null)
            return;

        var r = win.Result;
        // The replace prompt appears only when the output file already exists and
        // AskBeforeReplaceArchive is set. Declining stops before any work is done.
        if (File.Exists(r.OutputPath) && _appSettings.AskBeforeReplaceArchive)
        {
            if (!ThemedMessage.Confirm(null,
                    "Replace existing archive?\n\n" + r.OutputPath,
                    "WinTON"))
                return;
        }

        // shellVerbFlow stops RunCompressAsync from opening the archive itself, so the open below
        // happens after the window is visible.
        var compressOk = await RunCompressAsync(r, shellVerbFlow: true);
        if (!compressOk)
            return;

        // From here on the process stays alive. The window becomes a normal visible taskbar
        // window, and the verb-only shutdown in HandleShellLaunchAsync is skipped.
        _suppressShellShutdown = true;
        ShowInTaskbar = true;
        ShowActivated = true;
        Show();
        if (r.OpenArchiveWhenDone)
            await OpenArchiveAsync(r.OutputPath);
    }

    /// <summary>
    /// Window-level shortcuts: Ctrl+O opens the archive picker and Ctrl+Shift+P opens the command
    /// console. The modifier test is an exact match, so Ctrl+Alt+O does not trigger the open.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control)
        {
            MenuOpen_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.P && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            MenuRunCommand_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Shift+F3 searches backward. Every other modifier state, including none or Ctrl, searches
    /// forward, because only an exact Shift selects backward.
    /// </summary>
    private void PreviewEditor_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.F3)
            return;
        e.Handled = true;
        PreviewFindNavigate(Keyboard.Modifiers != ModifierKeys.Shift);
    }

    /// <summary>
    /// The find box handles F3 the same way, so a search can be repeated without leaving the box.
    /// </summary>
    private void PreviewFindBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F3)
            return;
        e.Handled = true;
        PreviewFindNavigate(Keyboard.Modifiers != ModifierKeys.Shift);
    }

    private void PreviewFindNext_Click(object sender, RoutedEventArgs e) => PreviewFindNavigate(forward: true);
    private void PreviewFindPrev_Click(object sender, RoutedEventArgs e) => PreviewFindNavigate(forward: false);

    /// <summary>
    /// Finds the next or previous match of the find box text in the preview and selects and scrolls
    /// to it. Each call collects all matches. Forward picks the first match at or after the start
    /// offset; backward picks the last match before it. With wrap on, it falls back to the first or
    /// last match. Empty text, an empty document, an invalid pattern or no match leave the
    /// selection unchanged.
    /// </summary>
    private void PreviewFindNavigate(bool forward)
    {
        var needle = PreviewFindBox.Text;
        if (string.IsNullOrEmpty(needle))
            return;
        var doc = PreviewEditor.Document;
        var text = doc.Text;
        if (text.Length == 0)
            return;

        // The search starts at the caret (backward: at the selection start, so the selected match
        // is not found again), clamped to the document length so a stale caret cannot index past
        // the end.
        var from = Math.Clamp(forward ? PreviewEditor.CaretOffset : PreviewEditor.SelectionStart, 0, text.Length);
        var regex = PreviewFindRegex.IsChecked == true;
        var matchCase = PreviewMatchCase.IsChecked == true;
        var wholeWord = PreviewWholeWord.IsChecked == true;
        var wrap = PreviewWrapSearch.IsChecked == true;
        // Plain text is escaped, so the needle a.b matches only the literal text a.b. Whole word
        // wraps the escaped text in word boundaries, and it is ignored in regex mode, where the
        // user writes the full pattern.
        string pattern = regex ? needle : Regex.Escape(needle);
        if (!regex && wholeWord)
            pattern = @"\b" + pattern + @"\b";
        // Multiline lets ^ and $ match at every line of the preview. CultureInvariant keeps
        // case-insensitive matching independent of the current culture.
        var opts = RegexOptions.Multiline | RegexOptions.CultureInvariant;
        if (!matchCase)
            opts |= RegexOptions.IgnoreCase;

        Regex rx;
        try
        {
            // An invalid pattern, such as a regex that is still being typed, is ignored silently.
            rx = new Regex(pattern, opts);
        }
        catch (RegexParseException)
        {
            return;
        }

        var matches = rx.Matches(text);
        if (matches.Count == 0)
            return;

        if (forward)
        {
            foreach (Match mt in matches)
            {
                // Example: with matches at 10 and 50 and the caret at 12, the match at 50 is
                // selected. With the caret at 60 no match qualifies, so the wrap branch goes back
                // to 10.
                if (mt.Index >= from)
                {
                    PreviewEditor.Select(mt.Index, mt.Length);
                    PreviewEditor.ScrollToLine(doc.GetLineByOffset(mt.Index).LineNumber);
                    return;
                }
            }

            if (wrap)
            {
                Match first = matches[0];
                PreviewEditor.Select(first.Index, first.Length);
                PreviewEditor.ScrollToLine(doc.GetLineByOffset(first.Index).LineNumber);
            }
        }
        else
        {
            Match? before = null;
            // Keeps the last match that starts before the selection start. Example: with matches
            // at 10 and 50 and the selection at 50, the result is 10. With the selection at 5 no
            // match qualifies, so wrap picks the last match, 50.
            foreach (Match mt in matches)
            {
                if (mt.Index < from)
                    before = mt;
            }

            if (before != null)
            {
                PreviewEditor.Select(before.Index, before.Length);
                PreviewEditor.ScrollToLine(doc.GetLineByOffset(before.Index).LineNumber);
                return;
            }

            if (wrap)
            {
                Match last = matches[^1];
                PreviewEditor.Select(last.Index, last.Length);
                PreviewEditor.ScrollToLine(doc.GetLineByOffset(last.Index).LineNumber);
            }
        }
    }

    /// <summary>
    /// Handling this at the preview stage gives the whole window a copy cursor for file drops and a
    /// no-drop cursor for anything else.
    /// </summary>
    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Opens the first dropped file that exists and looks like an archive, either by its .ton
    /// extension or as a numbered split volume. Once one is opened, the rest of the dropped list is
    /// not looked at.
    /// </summary>
    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
            return;

        foreach (var f in files)
        {
            if (!File.Exists(f))
                continue;
            if (f.EndsWith(".ton", StringComparison.OrdinalIgnoreCase))
            {
                _ = OpenArchiveAsync(f);
                return;
            }

            // Split-volume test. For backup.ton.001, the name without the extension is backup.ton
            // and the extension after its dot is all digits. backup.ton.bak fails the digit test.
            if (Path.GetFileNameWithoutExtension(f).EndsWith(".ton", StringComparison.OrdinalIgnoreCase) &&
                Path.GetExtension(f).Length > 1 &&
                Path.GetExtension(f).Substring(1).All(char.IsDigit))
            {
                _ = OpenArchiveAsync(f);
                return;
            }
        }
    }

    /// <summary>
    /// Enter opens the typed path only if it is an existing file. Anything else, including a path
    /// that does not exist, is ignored without a message.
    /// </summary>
    private void PathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        var p = PathBox.Text.Trim();
        if (p.Length > 0 && File.Exists(p))
            _ = OpenArchiveAsync(p);
    }

    /// <summary>
    /// The picker offers .ton files, first split volumes and all files. The chosen file opens in
    /// the background, and OpenArchiveAsync reports any failure itself.
    /// </summary>
    private void BrowseArchive_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "TON archives (*.ton)|*.ton|Split volumes (*.ton.001)|*.ton.001|All files|*.*"
        };
        if (dlg.ShowDialog() == true)
            _ = OpenArchiveAsync(dlg.FileName);
    }

    private void MenuOpen_Click(object sender, RoutedEventArgs e) => BrowseArchive_Click(sender, e);

    private void MenuClose_Click(object sender, RoutedEventArgs e) => CloseArchive();

    private void MenuExit_Click(object sender, RoutedEventArgs e) => Close();

    private void MenuClearLog_Click(object sender, RoutedEventArgs e) => LogBox.Clear();

    private void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        var w = new AboutWindow();
        AttachDialogOwner(w);
        w.ShowDialog();
    }

    private void MenuRecentArchives_Click(object sender, RoutedEventArgs e)
    {
        var w = new RecentArchivesWindow();
        AttachDialogOwner(w);
        if (w.ShowDialog() == true && !string.IsNullOrEmpty(w.SelectedPathToOpen))
            _ = OpenArchiveAsync(w.SelectedPathToOpen);
    }

    private void MenuPreArchiveAdvisor_Click(object sender, RoutedEventArgs e)
    {
        var w = new PreArchiveAdvisorWindow();
        AttachDialogOwner(w);
        w.ShowDialog();
    }

    private void MenuBenchmark_Click(object sender, RoutedEventArgs e)
    {
        var w = new BenchmarkWindow();
        AttachDialogOwner(w);
        w.ShowDialog();
    }

    /// <summary>
    /// Opens an empty command console, normalises the entered line with AppCommands and dispatches
    /// it. The menu items below open the same console with a verb already filled in.
    /// </summary>
    private void MenuRunCommand_Click(object sender, RoutedEventArgs e)
    {
        var w = new CommandConsoleWindow(null);
        AttachDialogOwner(w);
        if (w.ShowDialog() != true || string.IsNullOrWhiteSpace(w.CommandLine))
            return;
        var input = AppCommands.NormalizeInput(w.CommandLine);
        TryExecuteAppCommand(input);
    }

    private void MenuCmdFindList_Click(object sender, RoutedEventArgs e)
    {
        var w = new CommandConsoleWindow("find ");
        AttachDialogOwner(w);
        if (w.ShowDialog() != true || string.IsNullOrWhiteSpace(w.CommandLine))
            return;
        TryExecuteAppCommand(AppCommands.NormalizeInput(w.CommandLine));
    }

    private void MenuCmdFindRegexList_Click(object sender, RoutedEventArgs e)
    {
        var w = new CommandConsoleWindow("find-regex /");
        AttachDialogOwner(w);
        if (w.ShowDialog() != true || string.IsNullOrWhiteSpace(w.CommandLine))
            return;
        TryExecuteAppCommand(AppCommands.NormalizeInput(w.CommandLine));
    }

    private void MenuCmdFilter_Click(object sender, RoutedEventArgs e)
    {
        var w = new CommandConsoleWindow("filter ");
        AttachDialogOwner(w);
        if (w.ShowDialog() != true || string.IsNullOrWhiteSpace(w.CommandLine))
            return;
        TryExecuteAppCommand(AppCommands.NormalizeInput(w.CommandLine));
    }

    private void MenuCmdGoto_Click(object sender, RoutedEventArgs e)
    {
        var w = new CommandConsoleWindow("goto ");
        AttachDialogOwner(w);
        if (w.ShowDialog() != true || string.IsNullOrWhiteSpace(w.CommandLine))
            return;
        TryExecuteAppCommand(AppCommands.NormalizeInput(w.CommandLine));
    }

    private void MenuCmdInfo_Click(object sender, RoutedEventArgs e) => TryExecuteAppCommand("info");

    private void MenuCmdExtractSelection_Click(object sender, RoutedEventArgs e) => TryExecuteAppCommand("extract-selection");

    /// <summary>
    /// Passes the current archive path, which is null when no archive is open.
    /// </summary>
    private void MenuArchiveHealth_Click(object sender, RoutedEventArgs e)
    {
        var w = new ArchiveHealthWindow(_archivePath);
        AttachDialogOwner(w);
        w.ShowDialog();
    }

    private void MenuBatchRecompress_Click(object sender, RoutedEventArgs e)
    {
        var w = new BatchRecompressWindow();
        AttachDialogOwner(w);
        w.ShowDialog();
    }

    private void MenuDuplicates_Click(object sender, RoutedEventArgs e)
    {
        // Needs an open archive that has entries. The finder receives the live entry list.
        if (string.IsNullOrEmpty(_archivePath) || _archiveEntries.Count == 0)
        {
            ShowTonMessage("Open an archive first.", "Duplicates");
            return;
        }

        var w = new DuplicateFinderWindow(_archiveEntries);
        AttachDialogOwner(w);
        w.ShowDialog();
    }

    private void MenuPrivacyScan_Click(object sender, RoutedEventArgs e)
    {
        var w = new SecureRedactWindow();
        AttachDialogOwner(w);
        w.ShowDialog();
    }

    private void MenuShellProfile_Click(object sender, RoutedEventArgs e)
    {
        var w = new ShellProfileEditorWindow();
        AttachDialogOwner(w);
        w.ShowDialog();
    }

    /// <summary>
    /// Settings are reloaded from the store only when the dialog closes with OK. A cancelled dialog
    /// keeps the copy already in memory.
    /// </summary>
    private void MenuSettings_Click(object sender, RoutedEventArgs e)
    {
        var w = new SettingsWindow();
        AttachDialogOwner(w);
        if (w.ShowDialog() == true)
            _appSettings = AppSettingsStore.Load();
    }

    /// <summary>
    /// Splits the line into a verb and the rest with AppCommands.SplitVerb, then dispatches on the
    /// verb. The verb is compared exactly as SplitVerb returns it. help or ? shows the command
    /// list, and an unknown verb shows the same list headed by that verb.
    /// </summary>
    private void TryExecuteAppCommand(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return;

        var (verb, rest) = AppCommands.SplitVerb(input);
        switch (verb)
        {
            case "help":
            case "?":
                ShowTonMessage(
                    "Commands (prefix with > or type directly):\r\n" +
                    "  find <text>          — select next file/folder row whose name/path contains text\r\n" +
                    "  find-regex /re/      — same, using C# regex; add i after closing / for ignore-case\r\n" +
                    "  filter <text>       — show only rows matching path substring (current folder view)\r\n" +
                    "  filter /re/         — filter paths with regex\r\n" +
                    "  filter clear        — remove list filter\r\n" +
                    "  goto <n>            — select 1-based row index in the current list\r\n" +
                    "  goto <path prefix>  — select first row whose archive path starts with prefix\r\n" +
                    "  extract-selection   — open Extract using current selection (or all if none)\r\n" +
                    "  info                — show uncompressed size stats for current selection / view\r\n" +
                    "\r\n" +
                    "Preview pane: Find box + Regex / match case / whole word / wrap; Next/Prev or F3 / Shift+F3.\r\n",
                    "Commands");
                break;
            case "filter":
                ApplyListFilter(rest);
                break;
            case "find":
                FindNextInListLiteral(rest);
                break;
            case "find-regex":
                FindNextInListRegex(rest);
                break;
            case "goto":
                GotoListCommand(rest);
                break;
            case "extract-selection":
                RunExtractSelectionCommand();
                break;
            case "info":
                ShowSelectionInfoCommand();
                break;
            default:
                ShowTonMessage(
                    $"Unknown command: {verb}\n\n" +
                    "Commands (prefix with > or type directly):\r\n" +
                    "  find <text>          — select next file/folder row whose name/path contains text\r\n" +
                    "  find-regex /re/      — same, using C# regex; add i after closing / for ignore-case\r\n" +
                    "  filter <text>       — show only rows matching path substring (current folder view)\r\n" +
                    "  filter /re/         — filter paths with regex\r\n" +
                    "  filter clear        — remove list filter\r\n" +
                    "  goto <n>            — select 1-based row index in the current list\r\n" +
                    "  goto <path prefix>  — select first row whose archive path starts with prefix\r\n" +
                    "  extract-selection   — open Extract using current selection (or all if none)\r\n" +
                    "  info                — show uncompressed size stats for current selection / view\r\n" +
                    "\r\n" +
                    "Preview pane: Find box + Regex / match case / whole word / wrap; Next/Prev or F3 / Shift+F3.\r\n",
                    "Commands");
                break;
        }
    }

    /// <summary>
    /// Sets or clears the list filter and rebuilds the current folder view. filter docs sets a
    /// case-insensitive substring, a slash pattern sets a regex if it parses, and filter clear or a
    /// bare filter removes both. A regex that fails to parse leaves the old filter in place.
    /// </summary>
    private void ApplyListFilter(string rest)
    {
        rest = rest.Trim();
        if (rest.Equals("clear", StringComparison.OrdinalIgnoreCase) || rest.Length == 0)
        {
            _listFilterSubstring = null;
            _listFilterRegex = null;
            RefreshBrowseView();
            UpdateStatus();
            AppendLog("List filter cleared.");
            return;
        }

        // A leading slash selects the regex syntax only when there are at least two characters, so
        // a lone / is used as a substring.
        if (rest.Length >= 2 && rest[0] == '/')
        {
            if (!AppCommands.TryParseRegexSlashSyntax(rest, out var rx, out var err))
            {
                ShowTonMessage("Invalid filter regex: " + err, "Filter");
                return;
            }

            _listFilterRegex = rx;
            _listFilterSubstring = null;
        }
        else
        {
            _listFilterRegex = null;
            _listFilterSubstring = rest;
        }

        RefreshBrowseView();
        UpdateStatus();
        AppendLog($"List filter applied ({_rows.Count} visible row(s)).");
    }

    /// <summary>
    /// The regex is used whenever it is set. Otherwise an empty substring matches every path, and a
    /// non-empty one matches anywhere in the path, ignoring case.
    /// </summary>
    private bool ListFilterMatchesPath(string relativePath)
    {
        if (_listFilterRegex != null)
            return _listFilterRegex.IsMatch(relativePath);
        return string.IsNullOrEmpty(_listFilterSubstring) ||
               relativePath.Contains(_listFilterSubstring, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides whether a folder row stays visible under the filter: it does when no filter is
    /// active or when some entry inside the folder, at any depth, matches. Example: with the filter
    /// .png, folder img is kept if img/a/b.png exists, even though that file is two levels down.
    /// </summary>
    private bool FolderSubtreeMatchesFilter(string folderPrefix)
    {
        if (_listFilterRegex == null && string.IsNullOrEmpty(_listFilterSubstring))
            return true;
        folderPrefix = NormalizeBrowsePath(folderPrefix);
        foreach (var e in _archiveEntries)
        {
            var rel = NormalizeRelPath(e.RelativePath);
            // An empty prefix means the root, where any matching entry is enough.
            if (string.IsNullOrEmpty(folderPrefix))
            {
                if (ListFilterMatchesPath(rel))
                    return true;
                continue;
            }

            // Comparing with the prefix plus a slash stops img from also claiming entries under
            // images.
            if (rel.Equals(folderPrefix, StringComparison.OrdinalIgnoreCase) ||
                rel.StartsWith(folderPrefix + "/", StringComparison.OrdinalIgnoreCase))
            {
                if (ListFilterMatchesPath(rel))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Selects the next row after the current selection whose name or path contains the text,
    /// wrapping to the top. Example: with 5 rows and row 3 selected, rows are tried in the order 4,
    /// 0, 1, 2, 3, so the selected row is checked last. With no rows the loop does not run, and the
    /// no-match message shows.
    /// </summary>
    private void FindNextInListLiteral(string pattern)
    {
        pattern = pattern.Trim();
        if (pattern.Length == 0)
        {
            ShowTonMessage("Usage: find <text>", "Find");
            return;
        }

        var start = FileGrid.SelectedIndex < 0 ? 0 : FileGrid.SelectedIndex + 1;
        for (var step = 0; step < _rows.Count; step++)
        {
            var idx = (start + step) % _rows.Count;
            var row = _rows[idx];
            var hay = RowSearchText(row);
            if (hay.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                FileGrid.SelectedIndex = idx;
                FileGrid.ScrollIntoView(row);
                return;
            }
        }

        ShowTonMessage("No match for: " + pattern, "Find");
    }

    /// <summary>
    /// Regex variant of find. The slash syntax is parsed by AppCommands, and any other text is
    /// compiled as a case-insensitive pattern. Row order and wrap-around are the same as in
    /// FindNextInListLiteral.
    /// </summary>
    private void FindNextInListRegex(string rest)
    {
        rest = rest.Trim();
        Regex rx;
        if (rest.Length >= 2 && rest[0] == '/')
        {
            if (!AppCommands.TryParseRegexSlashSyntax(rest, out var r, out var err))
            {
                ShowTonMessage("Invalid regex: " + err, "Find");
                return;
            }

            rx = r;
        }
        else
        {
            try
            {
                rx = new Regex(rest, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            catch (Exception ex)
            {
                ShowTonMessage("Invalid regex: " + ex.Message, "Find");
                return;
            }
        }

        var start = FileGrid.SelectedIndex < 0 ? 0 : FileGrid.SelectedIndex + 1;
        for (var step = 0; step < _rows.Count; step++)
        {
            var idx = (start + step) % _rows.Count;
            var row = _rows[idx];
            if (rx.IsMatch(RowSearchText(row)))
            {
                FileGrid.SelectedIndex = idx;
                FileGrid.ScrollIntoView(row);
                return;
            }
        }

        ShowTonMessage("No regex match in the current folder list.", "Find");
    }

    /// <summary>
    /// The search text is the display name, a newline, then the full relative path for a file or
    /// the folder prefix for a folder, so a pattern can hit either part.
    /// </summary>
    private static string RowSearchText(ArchiveBrowserRow row)
    {
        if (row.Entry != null)
            return row.DisplayName + "\n" + row.Entry.RelativePath;
        return row.DisplayName + "\n" + row.PathPrefix;
    }

    /// <summary>
    /// A number from 1 to the row count selects that row; for example, goto 3 selects index 2.
    /// Anything else, including an out-of-range number like 0, is compared as a case-insensitive
    /// prefix with each row's normalised path and then with its display name, and the first hit is
    /// selected.
    /// </summary>
    private void GotoListCommand(string rest)
    {
        rest = rest.Trim();
        if (rest.Length == 0)
        {
            ShowTonMessage("Usage: goto <1-based row> or goto <path prefix>", "Goto");
            return;
        }

        if (int.TryParse(rest, out var n) && n >= 1 && n <= _rows.Count)
        {
            var row = _rows[n - 1];
            FileGrid.SelectedIndex = n - 1;
            FileGrid.ScrollIntoView(row);
            return;
        }

        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var norm = row.Entry != null ? NormalizeRelPath(row.Entry.RelativePath) : NormalizeBrowsePath(row.PathPrefix);
            if (norm.StartsWith(rest, StringComparison.OrdinalIgnoreCase) ||
                row.DisplayName.StartsWith(rest, StringComparison.OrdinalIgnoreCase))
            {
                FileGrid.SelectedIndex = i;
                FileGrid.ScrollIntoView(row);
                return;
            }
        }

        ShowTonMessage("No row matches: " + rest, "Goto");
    }

    private void RunExtractSelectionCommand() => ToolbarExtract_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Reports the file count and uncompressed bytes for the selection, or for the whole archive
    /// when nothing is selected. A folder row adds every entry under its prefix.
    /// </summary>
    private void ShowSelectionInfoCommand()
    {
        if (string.IsNullOrEmpty(_archivePath))
        {
            ShowTonMessage("Open an archive first.", "Info");
            return;
        }

        var rows = FileGrid.SelectedItems.Cast<ArchiveBrowserRow>().ToList();
        long bytes;
        int n;
        if (rows.Count == 0)
        {
            bytes = _archiveEntries.Sum(e => (long)e.OriginalSize);
            n = _archiveEntries.Count;
        }
        else
        {
            bytes = 0;
            n = 0;
            foreach (var row in rows)
            {
                if (row.Entry != null)
                {
                    bytes += (long)row.Entry.OriginalSize;
                    n++;
                }
                else if (row.IsFolder)
                {
                    var prefix = NormalizeBrowsePath(row.PathPrefix);
                    foreach (var e in _archiveEntries)
                    {
                        var npath = NormalizeRelPath(e.RelativePath);
                        if (npath.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                            npath.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
                        {
                            bytes += (long)e.OriginalSize;
                            n++;
                        }
                    }
                }
            }
        }

        try
        {
            // The reduction compares the archive file on disk with the counted bytes, so it
            // describes the whole archive only. Example: a 30 MB archive against 100 MB counted
            // gives (1 − 0.3) × 100 = 70.0%. Zero bytes give 0.0 instead of a division by zero. If
            // the file cannot be read, the catch shows an error.
            var archiveFileBytes = new FileInfo(_archivePath).Length;
            var pct = bytes > 0 ? (1.0 - (double)archiveFileBytes / bytes) * 100.0 : 0.0;
            ShowTonMessage(
                $"Selection scope: {(rows.Count == 0 ? "entire archive" : $"{rows.Count} row(s)")}\n" +
                $"Files counted: {n}\n" +
                $"Uncompressed total: {TonArchiveWriter.FormatSize(bytes)}\n" +
                $"Archive file size: {TonArchiveWriter.FormatSize(archiveFileBytes)}\n" +
                $"Overall ratio (if whole archive): {pct:F1}% size reduction vs uncompressed",
                "Info");
        }
        catch (Exception ex)
        {
            ShowTonMessage(GuiFeedback.FormatException(ex), "Info", MessageBoxImage.Error);
        }
    }

    private void ToolbarAdd_Click(object sender, RoutedEventArgs e) => _ = ShowCompressDialogAsync();

    /// <summary>
    /// Toolbar Add path. The dialog starts with any given paths and without the shell profile, and
    /// compression runs through RunCompressAsync with all of its follow-up steps.
    /// </summary>
    private async Task ShowCompressDialogAsync(IReadOnlyList<string>? initial = null)
    {
        var win = new CompressWindow(initial, loadShellProfile: false);
        AttachDialogOwner(win);
        if (win.ShowDialog() != true || win.Result is null)
            return;
        var r = win.Result;
        await RunCompressAsync(r);
    }

    /// <summary>
    /// Compresses from the dialog result, then runs these steps in order: optional test, read-only
    /// flag, deletion of sources, Explorer selection, email notice and upload. Returns false when
    /// the split size is invalid or the gate is busy, and when the job is cancelled or fails.
    /// Otherwise returns true, even if the test failed.
    /// </summary>
    private async Task<bool> RunCompressAsync(CompressResult r, bool shellVerbFlow = false)
    {
        var options = r.Options;
        // The writer logs through AppendLog, which moves each line to the UI thread, so the writer
        // can log from its worker thread.
        options.Log = AppendLog;
        if (!string.IsNullOrEmpty(r.SplitSizeText))
        {
            try
            {
                // The split size text is parsed before any work starts. A parse error is shown as
                // a warning, and nothing is written.
                options.SplitSize = ArchiveSplitter.ParseSize(r.SplitSizeText);
            }
            catch (Exception ex)
            {
                ShowTonMessage("Invalid split size: " + ex.Message, "Compress", MessageBoxImage.Warning);
                return false;
            }
        }

        var outPath = r.OutputPath;
        var (ok, cancelled, failure) = await RunArchiveOperationAsync(
            "Compressing — WinTON",
            (ct, prog) =>
            {
                // The token and progress sink come from RunArchiveOperationAsync. They are set on
                // the options just before the writer is built on the worker thread.
                options.CancellationToken = ct;
                options.Progress = prog;
                var writer = new TonArchiveWriter(options);
                writer.CreateArchive(outPath, r.InputPaths);
            });

        // Not ok, not cancelled and no exception is what RunArchiveOperationAsync returns when
        // another job holds the gate; the user has already been told.
        if (!ok && !cancelled && failure is null)
            return false;
        // A cancelled job may leave a partial output file, so it is removed. A failure to delete
        // it is ignored.
        if (cancelled)
        {
            try
            {
                if (File.Exists(outPath))
                    File.Delete(outPath);
            }
            catch
            {
                // ignore
            }

            AppendLog("Compress cancelled.");
            return false;
        }

        if (!ok && failure is not null)
        {
            ShowTonMessage(GuiFeedback.FormatException(failure), "Compress failed", MessageBoxImage.Error);
            return false;
        }

        AppendLog("Archive created: " + outPath);

        var testPassed = true;
        if (r.TestArchiveWhenDone)
        {
            // The test reads the new archive on a worker thread with the password used to write
            // it. An exception counts as a failed test, so it also blocks deletion of the sources.
            testPassed = await Task.Run(() =>
            {
                try
                {
                    var rd = new TonArchiveReader(new TonExtractOptions
                    {
                        Password = options.Password,
                        Log = AppendLog
                    });
                    return rd.TestArchive(outPath);
                }
                catch (Exception ex)
                {
                    AppendLog("Post-create test error: " + ex.Message);
                    return false;
                }
            });
            if (!testPassed)
                ShowTonMessage("Post-create test failed. Sources were not deleted; check the log.", "Compress", MessageBoxImage.Warning);
        }

        if (r.SetArchiveReadOnlyWhenDone)
            TrySetArchiveReadOnlyVolumes(outPath);

        // Sources are deleted only when the test passed or was not requested.
        if (testPassed && r.DeleteSourceAfterSuccess)
            TryDeleteCompressSources(r.InputPaths);

        if (r.OpenExplorerWhenDone)
            TryShowExplorerSelect(CompressResult.GetPathForExplorerSelection(outPath));
        // The notice and the upload run even after a failed test, and the email body reports the
        // test result.
        TryRunAfterArchiveEmailNotification(outPath, testPassed);
        await TryRunAfterArchiveUploadAsync(outPath);

        // In shell flow the caller opens the archive after it has shown the window.
        if (shellVerbFlow)
            return true;

        if (r.OpenArchiveWhenDone)
            await OpenArchiveAsync(outPath);

        return true;
    }

    /// <summary>
    /// Opens Explorer with the file selected. A missing file or a failed process start is ignored.
    /// The full path is quoted, so spaces cannot split the /select argument.
    /// </summary>
    private static void TryShowExplorerSelect(string path)
    {
        try
        {
            if (!File.Exists(path))
                return;
            var full = Path.GetFullPath(path);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + full + "\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Marks the output read-only. A single-file archive is handled directly. Otherwise split
    /// volumes are probed as name.ton.001, name.ton.002 and so on, stopping at the first missing
    /// number or after 999; for example, v = 7 gives the suffix .007. Any error ends the work
    /// silently.
    /// </summary>
    private static void TrySetArchiveReadOnlyVolumes(string outputTonPath)
    {
        try
        {
            var full = Path.GetFullPath(outputTonPath);
            if (File.Exists(full))
            {
                File.SetAttributes(full, File.GetAttributes(full) | FileAttributes.ReadOnly);
                return;
            }

            for (var v = 1; v < 1000; v++)
            {
                var part = $"{full}.{v:D3}";
                if (!File.Exists(part))
                    break;
                File.SetAttributes(part, File.GetAttributes(part) | FileAttributes.ReadOnly);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// When AfterArchiveEmailTo is set, opens the default mail handler with a prefilled message.
    /// The recipient, subject and body are each escaped with Uri.EscapeDataString, so spaces and
    /// line breaks survive in the mailto URI. The size is 0 when the file is missing, and a failure
    /// to start the handler is only logged.
    /// </summary>
    private void TryRunAfterArchiveEmailNotification(string outputTonPath, bool testPassedOrSkipped)
    {
        var to = _appSettings.AfterArchiveEmailTo?.Trim();
        if (string.IsNullOrWhiteSpace(to))
            return;

        try
        {
            var selectPath = CompressResult.GetPathForExplorerSelection(outputTonPath);
            var full = Path.GetFullPath(selectPath);
            var sizeBytes = File.Exists(full) ? new FileInfo(full).Length : 0L;
            var testLine = testPassedOrSkipped ? "passed" : "failed";
            var subject = "WinTON archive completed: " + Path.GetFileName(full);
            var body =
                "WinTON has finished creating your archive." + Environment.NewLine + Environment.NewLine +
                "File: " + full + Environment.NewLine +
                "Size: " + TonArchiveWriter.FormatSize(sizeBytes) + Environment.NewLine +
                "Post-test: " + testLine + Environment.NewLine +
                "Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            var mailto = "mailto:" + Uri.EscapeDataString(to) +
                         "?subject=" + Uri.EscapeDataString(subject) +
                         "&body=" + Uri.EscapeDataString(body);

            Process.Start(new ProcessStartInfo
            {
                FileName = mailto,
                UseShellExecute = true
            });
            AppendLog("After archive email notification opened for: " + to);
        }
        catch (Exception ex)
        {
            AppendLog("After archive email notification failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Uploads the finished archive as a multipart POST when an upload target is set. Settings are
    /// clamped first: timeout 5 to 3600 seconds, retries 0 to 10, delay 0 to 300 seconds. Example:
    /// 2 retries with a delay of 400 give up to three requests, 300,000 ms apart. Only non-success
    /// HTTP statuses are retried; an exception, including a timeout, ends the upload and is logged.
    /// </summary>
    private async Task TryRunAfterArchiveUploadAsync(string outputTonPath)
    {
        var endpoint = _appSettings.AfterArchiveUploadTarget?.Trim();
        if (string.IsNullOrWhiteSpace(endpoint))
            return;

        var uploadPath = CompressResult.GetPathForExplorerSelection(outputTonPath);
        if (!File.Exists(uploadPath))
        {
            AppendLog("After archive upload skipped: file not found (" + uploadPath + ").");
            return;
        }

        var apiKey = _appSettings.AfterArchiveUploadApiKey?.Trim() ?? "";
        var timeoutSec = Math.Clamp(_appSettings.AfterArchiveUploadTimeoutSeconds, 5, 3600);
        var retryCount = Math.Clamp(_appSettings.AfterArchiveUploadRetryCount, 0, 10);
        var retryDelayMs = Math.Clamp(_appSettings.AfterArchiveUploadRetryDelaySeconds, 0, 300) * 1000;
        var customHeaders = ParseCustomHeaders(_appSettings.AfterArchiveUploadCustomHeaders);

        try
        {
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(timeoutSec)
            };

            var attempt = 0;
            while (attempt <= retryCount)
            {
                // The request, content and file stream are built anew on each attempt, because a
                // sent HttpRequestMessage cannot be sent again. The using declarations dispose
                // them at the end of each iteration.
                using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
                using var content = new MultipartFormDataContent();
                await using var fs = File.OpenRead(uploadPath);
                using var fileContent = new StreamContent(fs);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Add(fileContent, "archive", Path.GetFileName(uploadPath));
                content.Add(new StringContent(Path.GetFileName(uploadPath)), "file_name");
                // A non-empty API key is sent twice: as the X-API-Key header and as the api_key
                // form field.
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    req.Headers.TryAddWithoutValidation("X-API-Key", apiKey);
                    content.Add(new StringContent(apiKey), "api_key");
                }

                // Custom headers are added with TryAddWithoutValidation, which returns false
                // instead of throwing when it rejects a header.
                foreach (var (k, v) in customHeaders)
                    req.Headers.TryAddWithoutValidation(k, v);

                req.Content = content;

                using var resp = await client.SendAsync(req);
                var body = await resp.Content.ReadAsStringAsync();
                if (resp.IsSuccessStatusCode)
                {
                    AppendLog("After archive upload succeeded: " + endpoint);
                    break;
                }

                var message =
                    $"After archive upload failed: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} — {CompactSingleLine(body, 320)}";
                // On the last allowed attempt the failure is logged once and the loop ends.
                // Earlier failures are logged with a retry number, then the loop waits and tries
                // again. Example: with 2 retries it logs retry 1/2, then retry 2/2, then the final
                // failure.
                if (attempt >= retryCount)
                {
                    AppendLog(message);
                    break;
                }

                AppendLog(message + $" (retry {attempt + 1}/{retryCount})");
                if (retryDelayMs > 0)
                    await Task.Delay(retryDelayMs);
                attempt++;
            }
        }
        catch (Exception ex)
        {
            AppendLog("After archive upload failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Parses the header setting as one Name: Value per line, splitting at the first colon.
    /// Example: X-Trace: a:b gives (X-Trace, a:b). A line with no colon, with the colon first or
    /// with the colon last is skipped, and so is a line whose name or value trims to empty.
    /// </summary>
    private static List<(string Key, string Value)> ParseCustomHeaders(string? raw)
    {
        var list = new List<(string Key, string Value)>();
        if (string.IsNullOrWhiteSpace(raw))
            return list;
        var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var idx = line.IndexOf(':');
            if (idx <= 0 || idx >= line.Length - 1)
                continue;
            var key = line[..idx].Trim();
            var val = line[(idx + 1)..].Trim();
            if (key.Length == 0 || val.Length == 0)
                continue;
            list.Add((key, val));
        }
        return list;
    }

    /// <summary>
    /// Flattens a response body into one log line. Example: a 500-character body with line breaks
    /// becomes a single line of its first 320 characters followed by "...". A null or blank body
    /// becomes an empty string.
    /// </summary>
    private static string CompactSingleLine(string? text, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        var s = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return s.Length <= maxChars ? s : s[..maxChars] + "...";
    }

    /// <summary>
    /// Runs only when AutoTestArchiveOnExtract is set, and uses the password the extraction
    /// succeeded with. A failed test shows a warning; an exception is only logged.
    /// </summary>
    private async Task TryRunAutoTestAfterExtractAsync(string archivePath, string? password)
    {
        if (!_appSettings.AutoTestArchiveOnExtract)
            return;
        try
        {
            var ok = await Task.Run(() =>
            {
                var rd = new TonArchiveReader(new TonExtractOptions
                {
                    Password = password,
                    Log = AppendLog
                });
                return rd.TestArchive(archivePath);
            });
            if (!ok)
                ShowTonMessage("Auto test after extraction reported problems. See log for details.", "Extract", MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppendLog("Auto test after extraction failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Preview cap in bytes, from the megabyte setting clamped to the range 1 to 2048. Example: 64
    /// gives 67,108,864 bytes, and 0 is raised to 1, giving 1,048,576. Casting to long first stops
    /// 2048 MB from overflowing int arithmetic.
    /// </summary>
    private long GetPreviewMaxEntryBytes()
    {
        var mb = Math.Clamp(_appSettings.PreviewMaxEntrySizeMb, 1, 2048);
        return (long)mb * 1024L * 1024L;
    }

    /// <summary>
    /// Reopens the most recently opened archive that still exists. This happens only when the
    /// setting is on, no archive is open and the app started without arguments. An exception is
    /// logged rather than shown.
    /// </summary>
    private async Task TryOpenLastArchiveOnStartupAsync()
    {
        if (!_appSettings.OpenLastArchiveOnStartup)
            return;
        if (!string.IsNullOrWhiteSpace(_archivePath))
            return;
        if (_launchArgs.Length > 0)
            return;

        var latest = RecentArchivesStore.Load()
            .OrderByDescending(x => x.LastOpenedUtc)
            .Select(x => x.Path)
            .FirstOrDefault(File.Exists);
        if (string.IsNullOrWhiteSpace(latest))
            return;

        try
        {
            await OpenArchiveAsync(latest);
        }
        catch (Exception ex)
        {
            AppendLog("Could not open last archive on startup: " + ex.Message);
        }
    }

    private async Task<bool> ResolveOverwriteForExtractionAsync(
        string archivePath,
        string destination,
        bool flat,
        IReadOnlyList<string> include,
        IReadOnlyList<string> exclude)
    {
        // A missing setting counts as ask. The value is trimmed and lower-cased, so Overwrite and
        // SKIP work as well. Any other value falls through to the clash check.
        var behavior = (_appSettings.DefaultExtractOverwriteBehavior ?? "ask").Trim().ToLowerInvariant();
        if (behavior == "overwrite")
            return true;
        if (behavior == "skip")
            return false;

        // The cached entries are reused only for the archive that is currently open. The copy is
        // taken here on the UI thread, which alone changes the list; the check runs on a worker
        // thread. Other archives are listed from disk with the current password.
        var cached = _archiveEntries.Count > 0 &&
                     string.Equals(_archivePath, archivePath, StringComparison.OrdinalIgnoreCase)
            ? _archiveEntries.ToList()
            : null;
        var anyExistOnDisk = await Task.Run(() =>
        {
            IReadOnlyList<TonFileEntry> entries;
            if (cached != null)
            {
                entries = cached;
            }
            else
            {
                var rd = new TonArchiveReader(new TonExtractOptions
                {
                    Password = _password,
                    Log = _ => { }
                });
                try
                {
                    entries = rd.ListArchive(archivePath);
                }
                catch (InvalidOperationException)
                {
                    // Encrypted and no or a wrong password: nothing is known to clash, so existing
                    // files are kept, and the extraction's retry loop asks for the password.
                    return false;
                }
            }

            foreach (var e in entries)
            {
                var rel = NormalizeRelPath(e.RelativePath);
                // An empty include list admits every entry, and exclude wins over include.
                if (include.Count > 0 && !include.Any(p => WildcardMatch(rel, p)))
                    continue;
                if (exclude.Any(p => WildcardMatch(rel, p)))
                    continue;
                // The destination follows the extraction layout. Example: docs/a.txt extracted
                // into out becomes out\a.txt when flat and out\docs\a.txt otherwise.
                var destFile = flat
                    ? Path.Combine(destination, Path.GetFileName(rel))
                    : Path.Combine(destination, rel.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(destFile))
                    return true;
            }

            return false;
        });
        // With no clash, the overwrite flag makes no difference, so false is returned without
        // asking.
        if (!anyExistOnDisk)
            return false;

        return ThemedMessage.Confirm(
            DialogOwnerWindow,
            "Existing destination files were found. Overwrite them during extraction?",
            "Extract");
    }

    /// <summary>
    /// Turns a glob into an anchored, case-insensitive regex in which * matches any run of
    /// characters, including slashes, and ? matches one character. Example: *.txt escapes to
    /// \*\.txt and becomes ^.*\.txt$, which matches docs/a.txt. A blank pattern matches nothing.
    /// </summary>
    private static bool WildcardMatch(string text, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return false;
        var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Deletes each source file or folder tree separately. A failure on one path is logged, and the
    /// remaining paths are still tried.
    /// </summary>
    private void TryDeleteCompressSources(IReadOnlyList<string> paths)
    {
        foreach (var p in paths)
        {
            try
            {
                var full = Path.GetFullPath(p);
                if (File.Exists(full))
                    File.Delete(full);
                else if (Directory.Exists(full))
                    Directory.Delete(full, recursive: true);
            }
            catch (Exception ex)
            {
                AppendLog("Could not delete source: " + p + " — " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Opens the Extract dialog for the open archive. The selected entries are passed only when
    /// they are a strict subset of the archive; selecting nothing or everything passes null. The
    /// extraction then runs in the background with the dialog's choices, using the current password
    /// when the dialog gives none.
    /// </summary>
    private void ToolbarExtract_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_archivePath))
        {
            ThemedMessage.Show(this, "Open an archive first, or use File → Open.", "Extract", MessageSeverity.Information);
            return;
        }

        var defaultFolder = Path.GetDirectoryName(Path.GetFullPath(_archivePath)) ?? "";
        var selection = ExpandSelectionToRelativePaths();
        var totalInArchive = _archiveEntries.Count;
        List<string>? narrow = selection.Count > 0 && selection.Count < totalInArchive
            ? selection
            : null;

        var win = new ExtractWindow(_archivePath, defaultFolder, narrow);
        AttachDialogOwner(win);
        if (win.ShowDialog() != true)
            return;

        // Not awaited: the handler returns, and the extraction reports through its own dialogs.
        _ = RunExtractAsync(
            win.ArchiveFile,
            win.DestinationFolder,
            win.Password ?? _password,
            win.Overwrite,
            win.Flat,
            win.IncludePatterns,
            win.ExcludePatterns,
            win.Verbose,
            win.UseOptimumRamExtraction);
    }

    private void MenuExtractHere_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_archivePath))
        {
            ThemedMessage.Show(this, "Open an archive first.", "Extract here", MessageSeverity.Information);
            return;
        }

        _ = ExtractHereAsync(_archivePath);
    }

    /// <summary>
    /// Extracts the whole archive into the folder it sits in. Overwrite is decided once up front,
    /// and a wrong password leads to a new prompt, up to five attempts. On success the password is
    /// kept and the optional auto-test runs. A cancelled prompt, a cancelled job or a non-password
    /// error ends the loop.
    /// </summary>
    private async Task ExtractHereAsync(string archivePath, bool suppressSuccessDialog = false)
    {
        var dest = Path.GetDirectoryName(Path.GetFullPath(archivePath)) ?? ".";
        var pwd = _password;
        var overwrite = await ResolveOverwriteForExtractionAsync(archivePath, dest, flat: false, include: System.Array.Empty<string>(), exclude: System.Array.Empty<string>());
        var attempt = 0;
        while (attempt < 5)
        {
            // The lambda captures pwdTry, a copy made for this attempt, so changing pwd for the
            // next attempt cannot affect a job that is running.
            var pwdTry = pwd;
            var (ok, cancelled, failure) = await RunArchiveOperationAsync(
                "Extracting — WinTON",
                (ct, prog) =>
                {
                    var rd = new TonArchiveReader(BuildExtractOptions(
                        pwdTry,
                        overwrite,
                        flat: false,
                        Array.Empty<string>(),
                        Array.Empty<string>(),
                        verbose: false,
                        ct,
                        prog));
                    rd.Extract(archivePath, dest);
                });

            // The gate was busy, and RunArchiveOperationAsync has already shown a message.
            if (!ok && !cancelled && failure is null)
                return;
            if (cancelled)
            {
                AppendLog("Extract cancelled.");
                return;
            }

            if (ok)
            {
                _password = pwdTry;
                await TryRunAutoTestAfterExtractAsync(archivePath, pwdTry);
                if (!suppressSuccessDialog)
                    ShowTonMessage("Extracted to:\n" + dest, "WinTON");
                return;
            }

            // A failure whose message mentions encryption or a password leads to another prompt.
            // Any other failure is shown and ends the loop.
            if (failure is not null && IsLikelyPasswordError(failure.Message))
            {
                var dlg = new PasswordDialog("This archive is encrypted. Enter password:");
                AttachDialogOwner(dlg);
                if (dlg.ShowDialog() != true)
                    return;
                pwd = dlg.Password;
                attempt++;
                continue;
            }

            if (failure is not null)
                ShowTonMessage(GuiFeedback.FormatException(failure), "Extract failed", MessageBoxImage.Error);
            return;
        }
    }

    /// <summary>
    /// Classifies only by the message text, ignoring case. Any message containing password or
    /// encrypted counts as a password error.
    /// </summary>
    private static bool IsLikelyPasswordError(string msg) =>
        msg.Contains("encrypted", StringComparison.OrdinalIgnoreCase) ||
        msg.Contains("password", StringComparison.OrdinalIgnoreCase) ||
        msg.Contains("Incorrect password", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The same retry loop as ExtractHereAsync, but with the dialog's patterns, layout, verbosity
    /// and RAM mode. The first attempt uses the passed password, or the session password when none
    /// is passed.
    /// </summary>
    private async Task RunExtractAsync(
        string archive,
        string dest,
        string? password,
        bool overwrite,
        bool flat,
        IReadOnlyList<string> include,
        IReadOnlyList<string> exclude,
        bool verbose,
        bool optimumRamMode = false,
        bool suppressSuccessDialog = false)
    {
        var pwd = password ?? _password;
        var attempt = 0;
        while (attempt < 5)
        {
            var pwdTry = pwd;
            var (ok, cancelled, failure) = await RunArchiveOperationAsync(
                "Extracting — WinTON",
                (ct, prog) =>
                {
                    var rd = new TonArchiveReader(BuildExtractOptions(
                        pwdTry,
                        overwrite,
                        flat,
                        include,
                        exclude,
                        verbose,
                        ct,
                        prog,
                        optimumRamMode));
                    rd.Extract(archive, dest);
                });

            if (!ok && !cancelled && failure is null)
                return;
            if (cancelled)
            {
                AppendLog("Extract cancelled.");
                return;
            }

            if (ok)
            {
                _password = pwdTry;
                await TryRunAutoTestAfterExtractAsync(archive, pwdTry);
                if (!suppressSuccessDialog)
                    ShowTonMessage("Extraction finished.\n" + dest, "WinTON");
                return;
            }

            if (failure is not null && IsLikelyPasswordError(failure.Message))
            {
                var dlg = new PasswordDialog("This archive is encrypted. Enter password:");
                AttachDialogOwner(dlg);
                if (dlg.ShowDialog() != true)
                    return;
                pwd = dlg.Password;
                attempt++;
                continue;
            }

            if (failure is not null)
                ShowTonMessage(GuiFeedback.FormatException(failure), "Extract failed", MessageBoxImage.Error);
            return;
        }
    }

    /// <summary>
    /// Builds fresh reader options for each attempt. The include and exclude lists are copied with
    /// ToList, so the options get lists of their own.
    /// </summary>
    private TonExtractOptions BuildExtractOptions(
        string? password,
        bool overwrite,
        bool flat,
        IReadOnlyList<string> include,
        IReadOnlyList<string> exclude,
        bool verbose,
        CancellationToken cancellationToken = default,
        IProgress<ArchiveProgress>? progress = null,
        bool optimumRamMode = false) =>
        new()
        {
            Password = password,
            Overwrite = overwrite,
            FlatExtract = flat,
            IncludePatterns = include.ToList(),
            ExcludePatterns = exclude.ToList(),
            Verbose = verbose,
            OptimumRamMode = optimumRamMode,
            Log = AppendLog,
            CancellationToken = cancellationToken,
            Progress = progress
        };

    /// <summary>
    /// Runs work on a thread-pool thread behind a progress window and returns how it ended as (ok,
    /// cancelled, failure). While the job runs the main window is disabled if visible, and both
    /// status bars start out indeterminate. The finally block restores all of this and releases the
    /// gate on every exit path.
    /// </summary>
    private async Task<(bool Ok, bool Cancelled, Exception? Failure)> RunArchiveOperationAsync(
        string title,
        Action<CancellationToken, IProgress<ArchiveProgress>> work)
    {
        // CompareExchange sets the gate to 1 only if it was 0, so two quick clicks cannot both
        // start a job. The second caller gets (false, false, null) after a message.
        if (Interlocked.CompareExchange(ref _archiveJobActive, 1, 0) != 0)
        {
            ShowTonMessage("A compress or extract operation is already running. Wait for it to finish, cancel it, or use Background to continue in the taskbar.", "WinTON");
            return (false, false, null);
        }

        var cts = new CancellationTokenSource();
        var dlgOwner = DialogOwnerWindow;
        var win = new OperationProgressWindow(title, cts, showBackgroundButton: true)
        {
            WindowStartupLocation = dlgOwner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Owner = dlgOwner
        };
        // A Progress<T> created on the UI thread posts each report to the context it captured, so
        // the progress window and the status bars are updated there. The CheckAccess branch covers
        // a report that arrives on another thread.
        var progress = new Progress<ArchiveProgress>(p =>
        {
            win.ReportProgress(p);
            if (!Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke(() => ApplyMainStatusProgress(p));
            else
                ApplyMainStatusProgress(p);
        });
        if (!_verbOnlyUi && IsVisible)
            IsEnabled = false;
        MainStatusProgressOverall.Visibility = Visibility.Visible;
        MainStatusProgressOverall.IsIndeterminate = true;
        MainStatusProgress.Visibility = Visibility.Visible;
        MainStatusProgress.IsIndeterminate = true;
        win.Show();
        try
        {
            // The token passed to Task.Run only stops a job that has not started yet. A running
            // job sees cancellation through the token handed to work, and an
            // OperationCanceledException it throws becomes the cancelled result.
            await Task.Run(() => work(cts.Token, progress), cts.Token);
            return (true, false, null);
        }
        catch (OperationCanceledException)
        {
            return (false, true, null);
        }
        catch (Exception ex)
        {
            return (false, false, ex);
        }
        finally
        {
            win.OperationCompleted = true;
            win.Close();
            MainStatusProgressOverall.Visibility = Visibility.Collapsed;
            MainStatusProgressOverall.IsIndeterminate = false;
            MainStatusProgressOverall.Value = 0;
            MainStatusProgress.Visibility = Visibility.Collapsed;
            MainStatusProgress.IsIndeterminate = false;
            MainStatusProgress.Value = 0;
            if (!_verbOnlyUi && IsVisible)
                IsEnabled = true;
            Interlocked.Exchange(ref _archiveJobActive, 0);
            UpdateStatus();
        }
    }

    /// <summary>
    /// Copies a progress report into the status bar. Fractions are clamped to 0..1 and scaled to
    /// percent, so 0.42 shows as 42. A report without FractionComplete makes the per-item bar
    /// indeterminate again, while the overall bar keeps its last value.
    /// </summary>
    private void ApplyMainStatusProgress(ArchiveProgress p)
    {
        if (!string.IsNullOrEmpty(p.Status))
            StatusText.Text = p.Status;

        if (p.OverallFraction is { } overall)
        {
            MainStatusProgressOverall.IsIndeterminate = false;
            MainStatusProgressOverall.Value = Math.Clamp(overall, 0.0, 1.0) * 100.0;
        }

        if (p.FractionComplete is { } frac)
        {
            MainStatusProgress.IsIndeterminate = false;
            MainStatusProgress.Value = Math.Clamp(frac, 0.0, 1.0) * 100.0;
        }
        else
        {
            MainStatusProgress.IsIndeterminate = true;
        }
    }

    /// <summary>
    /// Tests the open archive on a worker thread with the session password, then shows pass or
    /// fail; an exception is shown as an error. The path and password are copied first, so the
    /// worker does not read fields that the UI thread may change meanwhile.
    /// </summary>
    private async void ToolbarTest_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_archivePath))
        {
            PromptOpenArchive();
            return;
        }

        SetBusy(true);
        try
        {
            var path = _archivePath;
            var pwd = _password;
            var ok = await Task.Run(() =>
            {
                var rd = new TonArchiveReader(new TonExtractOptions
                {
                    Password = pwd,
                    Log = AppendLog
                });
                return rd.TestArchive(path);
            });
            ThemedMessage.Show(
                this,
                ok ? "Archive passed structural checks." : "Archive test failed — see log.",
                "Test archive",
                ok ? MessageSeverity.Information : MessageSeverity.Warning);
        }
        catch (Exception ex)
        {
            ThemedMessage.Show(this, GuiFeedback.FormatException(ex), "Test failed", MessageSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Builds the info text on a worker thread, then shows it along with two callbacks. The
    /// callbacks read the lexicon key entries from the archive only when called, using the path and
    /// password copied at the click.
    /// </summary>
    private async void ToolbarInfo_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_archivePath))
        {
            PromptOpenArchive();
            return;
        }

        SetBusy(true);
        try
        {
            var path = _archivePath;
            var pwd = _password;
            var text = await Task.Run(() => BuildInfoText(path, pwd));
            var win = new ArchiveInfoWindow(
                text,
                () => TryReadLexiconKeyText(path, pwd, LexiconConstants.WordKeyRelativePath),
                () => TryReadLexiconKeyText(path, pwd, LexiconConstants.PatternKeyRelativePath));
            AttachDialogOwner(win);
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            ThemedMessage.Show(this, GuiFeedback.FormatException(ex), "Info", MessageSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Formats the header fields and flags. When entries were listed, it adds the file count,
    /// original total, archive size and reduction percentage. When there are no entries and the
    /// Encrypted flag is set, it adds a hint to supply a password.
    /// </summary>
    private static string BuildInfoText(string archive, string? password)
    {
        var rd = new TonArchiveReader(new TonExtractOptions
        {
            Password = password,
            Log = _ => { }
        });
        var (hdr, entries) = rd.ReadArchiveInfo(archive);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("TON Archive Information");
        sb.AppendLine(new string('=', 40));
        sb.AppendLine($"  Format version:  {hdr.FormatVersion}");
        sb.AppendLine($"  Method:          {hdr.Method}");
        sb.AppendLine($"  Level:           {hdr.CompressionLevel}");
        sb.AppendLine($"  Block size:      {TonArchiveWriter.FormatSize(hdr.BlockSize)}");
        sb.AppendLine($"  Flags:           {hdr.Flags}");
        sb.AppendLine($"  Encrypted:       {hdr.Flags.HasFlag(TonFlags.Encrypted)}");
        sb.AppendLine($"  Solid:           {hdr.Flags.HasFlag(TonFlags.Solid)}");
        sb.AppendLine($"  Dedup:           {hdr.Flags.HasFlag(TonFlags.DedupEnabled)}");
        sb.AppendLine($"  Dictionary:      {hdr.Flags.HasFlag(TonFlags.DictionaryEmbeded)}");
        sb.AppendLine($"  Metadata stripped: {hdr.Flags.HasFlag(TonFlags.MetadataStripped)}");
        if (hdr.Flags.HasFlag(TonFlags.DictionaryEmbeded))
            sb.AppendLine($"  Dictionary size: {TonArchiveWriter.FormatSize(hdr.Dictionary.Length)}");
        if (entries.Count > 0)
        {
            var unpacked = entries.Sum(x => (long)x.OriginalSize);
            var arcLen = new FileInfo(archive).Length;
            var pct = unpacked > 0 ? (1.0 - (double)arcLen / unpacked) * 100.0 : 0.0;
            sb.AppendLine();
            sb.AppendLine($"  Files:           {entries.Count}");
            sb.AppendLine($"  Total original:  {TonArchiveWriter.FormatSize(unpacked)}");
            sb.AppendLine($"  Archive size:    {TonArchiveWriter.FormatSize(arcLen)}");
            sb.AppendLine($"  Ratio:           {pct:F1}% reduction");
        }
        else if (hdr.Flags.HasFlag(TonFlags.Encrypted))
            sb.AppendLine("\n  (Provide password in the main window to list files.)");
        return sb.ToString();
    }

    /// <summary>
    /// Reads one entry, found by an exact ordinal comparison of its normalised path, and decodes it
    /// as UTF-8. A missing entry or any exception, such as one from a wrong password, gives null.
    /// </summary>
    private static string? TryReadLexiconKeyText(string archive, string? password, string relativePath)
    {
        try
        {
            var rd = new TonArchiveReader(new TonExtractOptions
            {
                Password = password,
                Log = _ => { }
            });
            var entries = rd.ListArchive(archive);
            var entry = entries.FirstOrDefault(e =>
                string.Equals(NormalizeRelPath(e.RelativePath), relativePath, StringComparison.Ordinal));
            if (entry is null)
                return null;
            var bytes = rd.ReadEntryUncompressed(archive, entry);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }

    private void PromptOpenArchive() =>
        ThemedMessage.Show(this, "Open a .ton archive first.", "WinTON", MessageSeverity.Information);

    /// <summary>
    /// Lists an archive and makes it the open one. Up to three listing attempts run: a failure
    /// mentioning encryption or a password prompts for a password, and any other failure stops at
    /// once. Cancelling the prompt returns with the previous archive still open, although the path
    /// box already shows the new path. On success the path, password, browse folder, entries and
    /// preview are replaced, and the archive is recorded as recent.
    /// </summary>
    private async Task OpenArchiveAsync(string path, bool thenShowExtract = false)
    {
        // The attempts use a password of their own. The first one always runs without one, so a
        // password from the previously open archive is never reused, and that archive keeps its
        // password until this one opens.
        string? password = null;
        PathBox.Text = path;
        List<TonFileEntry>? list = null;
        Exception? failedOpen = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                list = await Task.Run(() =>
                {
                    var rd = new TonArchiveReader(new TonExtractOptions
                    {
                        Password = password,
                        Log = AppendLog
                    });
                    return rd.ListArchive(path);
                });
                failedOpen = null;
            }
            catch (Exception ex)
            {
                failedOpen = ex;
                if (!ex.Message.Contains("encrypted", StringComparison.OrdinalIgnoreCase) &&
                    !ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
                    break;
                var dlg = new PasswordDialog("Enter password for this archive.");
                AttachDialogOwner(dlg);
                if (dlg.ShowDialog() != true)
                    return;
                password = dlg.Password;
                continue;
            }

            break;
        }

        // Reached after a non-password error, or after the third attempt with a password also
        // failed.
        if (failedOpen is not null && list is null)
        {
            ShowTonMessage(GuiFeedback.FormatException(failedOpen), "Open archive", MessageBoxImage.Error);
            return;
        }

        _archivePath = path;
        _password = password;
        _browsePath = "";
        ClearPreviewPane();
        _archiveEntries.Clear();
        // Each listed entry is copied into the shared list. An entry that fails to add is logged
        // and skipped, and the open goes on.
        foreach (var src in list!)
        {
            try
            {
                _archiveEntries.Add(src);
            }
            catch (Exception ex)
            {
                AppendLog("Skipped entry '" + src.RelativePath + "': " + ex.Message);
            }
        }

        RefreshBrowseView();
        UpdateStatus();

        AppendLog($"Opened archive: {path} ({_archiveEntries.Count} files)");
        RecentArchivesStore.RecordOpened(path);

        // The shell ExtractDialog verb continues into the Extract dialog for the archive just
        // opened. The extraction is awaited, so a verb-only process does not shut down before the
        // extraction ends. In verb-only mode its success message is suppressed.
        if (thenShowExtract)
        {
            var defaultFolder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
            var win = new ExtractWindow(path, defaultFolder, null);
            AttachDialogOwner(win);
            if (win.ShowDialog() == true)
            {
                await RunExtractAsync(
                    win.ArchiveFile,
                    win.DestinationFolder,
                    win.Password ?? _password,
                    win.Overwrite,
                    win.Flat,
                    win.IncludePatterns,
                    win.ExcludePatterns,
                    win.Verbose,
                    win.UseOptimumRamExtraction,
                    suppressSuccessDialog: _verbOnlyUi);
            }
        }
    }

    private void CloseArchive()
    {
        // Resets all archive state, including the list filter, and hides the browse bar.
        _archivePath = null;
        _password = null;
        PathBox.Text = "";
        _browsePath = "";
        _listFilterSubstring = null;
        _listFilterRegex = null;
        _archiveEntries.Clear();
        _rows.Clear();
        BrowseBar.Visibility = Visibility.Collapsed;
        ClearPreviewPane();
        UpdateStatus();
        AppendLog("Archive closed.");
    }

    /// <summary>
    /// Updates the status text for the selection and cancels any earlier preview load. A new load
    /// starts only when exactly one file row is selected. For a folder or several rows the preview
    /// is cleared with a hint; with nothing selected the default header returns.
    /// </summary>
    private void FileGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var n = FileGrid.SelectedItems.Count;
        if (n == 0)
            StatusText.Text = string.IsNullOrEmpty(_archivePath) ? "Ready" : $"{_rows.Count} item(s) in folder";
        else
        {
            var sum = FileGrid.SelectedItems.Cast<ArchiveBrowserRow>().Sum(r => r.UncompressedBytes);
            StatusText.Text = $"{n} selected — {TonArchiveWriter.FormatSize(sum)}";
        }

        _previewLoadCts?.Cancel();
        _previewLoadCts?.Dispose();
        _previewLoadCts = null;

        if (n == 1 &&
            FileGrid.SelectedItem is ArchiveBrowserRow row &&
            !row.IsFolder &&
            row.Entry is not null)
        {
            var cts = new CancellationTokenSource();
            _previewLoadCts = cts;
            _ = LoadPreviewAsync(row, cts.Token);
            return;
        }

        var hint = n switch
        {
            0 => null,
            1 when FileGrid.SelectedItem is ArchiveBrowserRow { IsFolder: true } =>
                "Preview — folders cannot be previewed",
            > 1 => "Preview — select a single file",
            _ => null
        };
        ClearPreviewPane(hint);
    }

    private void ClearPreviewPane(string? headerText = null)
    {
        PreviewHeader.Text = headerText ?? "Preview — select a file";
        PreviewEditor.SyntaxHighlighting = null;
        PreviewEditor.Document.Text = "";
    }

    /// <summary>
    /// Loads the decompressed content of one file row into the preview. It shows Loading…, refuses
    /// entries over the cap, reads the entry on a worker thread, and builds a text or hex view.
    /// After ConfigureAwait(false) the code runs off the UI thread, so each UI change goes through
    /// Dispatcher.InvokeAsync and checks the token first; this keeps a superseded load from
    /// overwriting a newer preview.
    /// </summary>
    private async Task LoadPreviewAsync(ArchiveBrowserRow row, CancellationToken ct)
    {
        // The archive path is captured before the first await, so a later close or open does not
        // change which archive this load reads.
        var archive = _archivePath;
        if (string.IsNullOrEmpty(archive) || row.Entry is null)
            return;

        var rel = row.Entry.RelativePath;
        var displayRel = rel.Replace('/', Path.DirectorySeparatorChar);
        await Dispatcher.InvokeAsync(() =>
        {
            PreviewHeader.Text = "Preview — " + displayRel;
            PreviewEditor.SyntaxHighlighting = null;
            PreviewEditor.Document.Text = "Loading…";
        });

        var previewCapBytes = GetPreviewMaxEntryBytes();
        // The cap is checked against the recorded original size before any bytes are read.
        // Example: a 200 MB entry with a 64 MB cap shows the disabled message instead of being
        // decompressed.
        if ((long)row.Entry.OriginalSize > previewCapBytes)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (ct.IsCancellationRequested)
                    return;
                PreviewHeader.Text = "Preview — " + displayRel;
                PreviewEditor.SyntaxHighlighting = null;
                PreviewEditor.Document.Text =
                    $"Preview disabled by settings: file is {TonArchiveWriter.FormatSize((long)row.Entry.OriginalSize)} " +
                    $"and cap is {TonArchiveWriter.FormatSize(previewCapBytes)}.";
            });
            return;
        }

        byte[] bytes;
        try
        {
            bytes = await Task.Run(() =>
            {
                var rd = new TonArchiveReader(new TonExtractOptions
                {
                    Password = _password,
                    Log = _ => { }
                });
                return rd.ReadEntryUncompressed(archive, row.Entry);
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (ct.IsCancellationRequested)
                    return;
                PreviewHeader.Text = "Preview — " + displayRel;
                PreviewEditor.SyntaxHighlighting = null;
                PreviewEditor.Document.Text = "Preview unavailable:\n" + GuiFeedback.FormatException(ex);
            });
            return;
        }

        // A load that was cancelled during the read stops here, before the preview string is
        // built.
        ct.ThrowIfCancellationRequested();

        // Text longer than 400,000 characters is cut to that length, with a note giving the full
        // character count. Hex dumps are shown as built.
        var (body, isHexDump) = ArchivePreview.BuildPreviewString(bytes);
        var suffix = "";
        if (!isHexDump && body.Length > 400_000)
        {
            suffix = $"\n\n… truncated for display ({body.Length:N0} characters).";
            body = body[..400_000];
        }

        await Dispatcher.InvokeAsync(() =>
        {
            if (ct.IsCancellationRequested)
                return;
            PreviewHeader.Text = isHexDump
                ? "Preview — " + displayRel + " · decompressed (binary, hex view)"
                : "Preview — " + displayRel + " · decompressed";
            // Syntax highlighting is chosen from the entry's path, and only for text.
            PreviewEditor.SyntaxHighlighting = isHexDump ? null : ArchivePreview.HighlightingForPath(rel);
            PreviewEditor.Document.Text = body + suffix;
        });
    }

    /// <summary>
    /// Double-clicking a folder row opens the folder. Double-clicking a file row opens the Extract
    /// dialog, where that file becomes the narrowed selection unless it is the archive's only
    /// entry.
    /// </summary>
    private void FileGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FileGrid.SelectedItem is not ArchiveBrowserRow row)
            return;
        if (row.IsFolder)
        {
            NavigateBrowseTo(row.PathPrefix);
            return;
        }

        ToolbarExtract_Click(sender, e);
    }

    private void BrowseFolderIcon_Click(object sender, RoutedEventArgs e)
    {
        // The click is marked handled so the routed event does not bubble further.
        if (sender is FrameworkElement fe && fe.DataContext is ArchiveBrowserRow row && row.IsFolder)
            NavigateBrowseTo(row.PathPrefix);
        e.Handled = true;
    }

    /// <summary>
    /// Example: from docs/img the up button goes to docs, and from docs it goes to the root.
    /// </summary>
    private void BrowseUp_Click(object sender, RoutedEventArgs e) => NavigateBrowseTo(ParentBrowsePath(_browsePath));

    private void BrowseHome_Click(object sender, RoutedEventArgs e) => NavigateBrowseTo("");

    private void NavigateBrowseTo(string? path)
    {
        path = NormalizeBrowsePath(path);
        _browsePath = path;
        RefreshBrowseView();
        UpdateStatus();
    }

    /// <summary>
    /// Refreshes the status bar from the current rows and all entries. The estimate compares the
    /// archive file size with the full original size; for example, a 25 MB file holding 100 MB
    /// gives 75%. A zero original total skips the extra text, and so does a file that cannot be
    /// read.
    /// </summary>
    private void UpdateStatus()
    {
        if (string.IsNullOrEmpty(_archivePath))
        {
            StatusCount.Text = "";
            StatusText.Text = "Ready";
            return;
        }

        var folder = _rows.Sum(r => r.UncompressedBytes);
        var total = _archiveEntries.Sum(e => (long)e.OriginalSize);
        var extra = "";
        try
        {
            var archLen = new FileInfo(_archivePath).Length;
            if (total > 0)
            {
                var pct = (1.0 - (double)archLen / total) * 100.0;
                extra = $" · archive ~{pct:F0}% smaller than full raw size · est. similar to RAR5 (±few %)";
            }
        }
        catch
        {
            // ignore
        }

        StatusCount.Text = _rows.Count == 0
            ? ""
            : $"{_rows.Count} item(s) — {TonArchiveWriter.FormatSize(folder)} in this folder ({_archiveEntries.Count} files in archive){extra}";
        StatusText.Text = Path.GetFileName(_archivePath) ?? "Ready";
    }

    /// <summary>
    /// Example: \docs\a.txt becomes docs/a.txt. Only leading slashes are trimmed, whereas
    /// NormalizeBrowsePath trims both ends.
    /// </summary>
    private static string NormalizeRelPath(string path) => path.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Example: null gives an empty string, and \docs\img\ gives docs/img.
    /// </summary>
    private static string NormalizeBrowsePath(string? path)
    {
        path = (path ?? "").Replace('\\', '/').Trim('/');
        return path;
    }

    /// <summary>
    /// Example: a/b/c gives a/b, a gives the root, and the root stays the root.
    /// </summary>
    private static string ParentBrowsePath(string path)
    {
        path = NormalizeBrowsePath(path);
        if (string.IsNullOrEmpty(path))
            return "";

        var i = path.LastIndexOf('/');
        return i < 0 ? "" : path[..i];
    }

    /// <summary>Repopulate <see cref="_rows"/> for the current <see cref="_browsePath"/> folder.</summary>
    private void RefreshBrowseView()
    {
        _rows.Clear();

        // With no entries, the browse bar stays visible only while an archive is open, so an empty
        // archive still shows its bar.
        if (_archiveEntries.Count == 0)
        {
            BrowseBar.Visibility = string.IsNullOrEmpty(_archivePath) ? Visibility.Collapsed : Visibility.Visible;
            BrowseUpButton.IsEnabled = false;
            BrowseCrumb.Text = "";
            return;
        }

        BrowseBar.Visibility = Visibility.Visible;
        var cur = NormalizeBrowsePath(_browsePath);
        BrowseUpButton.IsEnabled = !string.IsNullOrEmpty(cur);
        BrowseCrumb.Text = string.IsNullOrEmpty(cur)
            ? "Archive root"
            : cur.Replace('/', Path.DirectorySeparatorChar);

        var subfolderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var filesHere = new List<(TonFileEntry Entry, string Name)>();

        // Splits entries into files that sit directly in the current folder and the names of its
        // immediate subfolders. Example: in docs, docs/a.txt is a file named a.txt, docs/img/x.png
        // adds the subfolder img, and docsx/y.txt and docs itself are skipped. At the root, any
        // entry containing a slash adds a subfolder.
        foreach (var entry in _archiveEntries)
        {
            var nrel = NormalizeRelPath(entry.RelativePath);
            if (string.IsNullOrEmpty(nrel))
                continue;

            string rest;
            if (string.IsNullOrEmpty(cur))
                rest = nrel;
            else
            {
                if (!nrel.StartsWith(cur + "/", StringComparison.OrdinalIgnoreCase) &&
                    !nrel.Equals(cur, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (nrel.Equals(cur, StringComparison.OrdinalIgnoreCase))
                    continue;

                rest = nrel[(cur.Length + 1)..];
            }

            if (string.IsNullOrEmpty(rest))
                continue;

            var slash = rest.IndexOf('/');
            if (slash < 0)
                filesHere.Add((entry, rest));
            else
                subfolderNames.Add(rest[..slash]);
        }

        // Folders come first, sorted ignoring case, then files. Each folder row scans all entries
        // several times: for the filter check, the byte total, the block count and the latest
        // date.
        foreach (var folderName in subfolderNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            var prefix = string.IsNullOrEmpty(cur) ? folderName : cur + "/" + folderName;
            if (!FolderSubtreeMatchesFilter(prefix))
                continue;
            var bytes = SumBytesUnderPrefix(prefix);
            _rows.Add(new ArchiveBrowserRow
            {
                IsFolder = true,
                IsKeyFile = false,
                DisplayName = folderName,
                PathPrefix = prefix,
                Entry = null,
                UncompressedBytes = bytes,
                SizeDisplay = TonArchiveWriter.FormatSize(bytes),
                ModifiedDisplay = MaxModifiedDisplayUnderPrefix(prefix),
                BlocksDisplay = SumBlocksUnderPrefix(prefix).ToString(),
                HashShort = "—"
            });
        }

        foreach (var (entry, name) in filesHere.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var rel = NormalizeRelPath(entry.RelativePath);
                // Reserved lexicon entries are left out of the list, and a file appears only if it
                // passes the list filter.
                if (LexiconConstants.IsReservedRelativePath(rel))
                    continue;
                if (!ListFilterMatchesPath(rel))
                    continue;
                var relDisplay = rel.Replace('\\', '/');
                // A ModifiedUtc of 0 is shown as (stripped). Other values are read as UTC ticks
                // and shown in local time. The file hash is shown as lowercase hex.
                _rows.Add(new ArchiveBrowserRow
                {
                    IsFolder = false,
                    IsKeyFile = LexiconConstants.IsReservedRelativePath(relDisplay),
                    DisplayName = name,
                    PathPrefix = "",
                    Entry = entry,
                    UncompressedBytes = (long)entry.OriginalSize,
                    SizeDisplay = TonArchiveWriter.FormatSize((long)entry.OriginalSize),
                    ModifiedDisplay = entry.ModifiedUtc == 0
                        ? "(stripped)"
                        : new DateTime(entry.ModifiedUtc, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    BlocksDisplay = entry.BlockCount.ToString(),
                    HashShort = Convert.ToHexString(entry.FileHash).ToLowerInvariant()
                });
            }
            catch (Exception ex)
            {
                AppendLog("Skipped row for '" + entry.RelativePath + "': " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Sums the original sizes of all entries at any depth under the prefix, giving a folder row
    /// its size.
    /// </summary>
    private long SumBytesUnderPrefix(string prefix)
    {
        prefix = NormalizeBrowsePath(prefix);
        long sum = 0;
        foreach (var e in _archiveEntries)
        {
            var n = NormalizeRelPath(e.RelativePath);
            if (n.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
                sum += (long)e.OriginalSize;
        }

        return sum;
    }

    /// <summary>
    /// Sums block counts under the prefix in the same way, for a folder row's blocks column.
    /// </summary>
    private long SumBlocksUnderPrefix(string prefix)
    {
        prefix = NormalizeBrowsePath(prefix);
        long sum = 0;
        foreach (var e in _archiveEntries)
        {
            var n = NormalizeRelPath(e.RelativePath);
            if (n.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
                sum += e.BlockCount;
        }

        return sum;
    }

    /// <summary>
    /// Finds the latest modification time among entries under the prefix. A stripped time of 0
    /// never raises the maximum, and a folder with no dated entry shows —.
    /// </summary>
    private string MaxModifiedDisplayUnderPrefix(string prefix)
    {
        prefix = NormalizeBrowsePath(prefix);
        long max = 0;
        foreach (var e in _archiveEntries)
        {
            var n = NormalizeRelPath(e.RelativePath);
            if ((n.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                 n.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)) &&
                e.ModifiedUtc > max)
                max = e.ModifiedUtc;
        }

        return max == 0
            ? "—"
            : new DateTime(max, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// Turns the selected rows into a sorted list of distinct relative paths. A file row adds its
    /// own path, and a folder row adds every entry under it. The case-insensitive set keeps a file
    /// that is selected both directly and through its folder from appearing twice.
    /// </summary>
    private List<string> ExpandSelectionToRelativePaths()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ArchiveBrowserRow row in FileGrid.SelectedItems.Cast<ArchiveBrowserRow>())
        {
            if (row.Entry is not null)
            {
                set.Add(NormalizeRelPath(row.Entry.RelativePath));
                continue;
            }

            if (!row.IsFolder)
                continue;
            var prefix = NormalizeBrowsePath(row.PathPrefix);
            foreach (var e in _archiveEntries)
            {
                var n = NormalizeRelPath(e.RelativePath);
                if (n.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
                    set.Add(n);
            }
        }

        return set.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Reader and writer callbacks call this from worker threads. Invoke runs it on the UI thread
    /// synchronously, so the worker waits until the line has been appended.
    /// </summary>
    private void AppendLog(string line)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => AppendLog(line));
            return;
        }

        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Sets or clears the application-wide wait cursor through the dispatcher, so it can be called
    /// from any thread.
    /// </summary>
    private void SetBusy(bool busy) =>
        Dispatcher.Invoke(() => Mouse.OverrideCursor = busy ? Cursors.Wait : null);

    /// <summary>
    /// Shows or hides the preview column and its splitter together, and keeps the menu item and
    /// toolbar check in step. Visible means a 380-pixel column with a 260 minimum and a 6-pixel
    /// splitter; hidden collapses both columns to zero.
    /// </summary>
    private void ApplyPreviewVisibility(bool visible)
    {
        _previewVisibilitySync = true;
        try
        {
            MenuShowPreview.IsChecked = visible;
            PreviewShowCheck.IsChecked = visible;
            var v = visible ? Visibility.Visible : Visibility.Collapsed;
            PreviewPaneBorder.Visibility = v;
            PreviewGridSplitter.Visibility = v;
            PreviewContentColumn.Width = visible ? new GridLength(380) : new GridLength(0);
            PreviewContentColumn.MinWidth = visible ? 260 : 0;
            PreviewSplitterColumn.Width = visible ? new GridLength(6) : new GridLength(0);
        }
        finally
        {
            _previewVisibilitySync = false;
        }
    }

    private void PreviewVisibility_MenuChanged(object sender, RoutedEventArgs e)
    {
        if (_previewVisibilitySync)
            return;
        if (sender is MenuItem mi)
            ApplyPreviewVisibility(mi.IsChecked);
    }

    private void PreviewVisibility_ToolbarChanged(object sender, RoutedEventArgs e)
    {
        if (_previewVisibilitySync)
            return;
        ApplyPreviewVisibility(PreviewShowCheck.IsChecked == true);
    }

    /// <summary>
    /// Extension test, ignoring case, that decides whether the image preview item appears in the
    /// context menu.
    /// </summary>
    private static bool IsImagePath(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".gif" or ".bmp" or ".ico" or ".jpeg" or ".webp";
    }

    /// <summary>
    /// The image preview item is shown only for a single selected file row with an image extension.
    /// </summary>
    private void FileListContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        var showImage = false;
        if (FileGrid.SelectedItems.Count == 1 &&
            FileGrid.SelectedItem is ArchiveBrowserRow row &&
            !row.IsFolder &&
            row.Entry is not null &&
            IsImagePath(row.Entry.RelativePath))
            showImage = true;

        CtxImagePreviewItem.Visibility = showImage ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Extracts the selected files and folders into the folder that holds the archive, keeping
    /// their folder structure. Overwrite is resolved for just those paths first.
    /// </summary>
    private async void CtxExtractHere_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_archivePath))
            return;

        var inc = ExpandSelectionToRelativePaths();
        if (inc.Count == 0)
        {
            ThemedMessage.Show(this, "Select file(s) or folder(s) to extract.", "Extract", MessageSeverity.Information);
            return;
        }

        var dest = Path.GetDirectoryName(Path.GetFullPath(_archivePath)) ?? ".";
        var overwrite = await ResolveOverwriteForExtractionAsync(_archivePath, dest, flat: false, include: inc, exclude: Array.Empty<string>());
        await RunExtractAsync(_archivePath, dest, _password, overwrite, flat: false, include: inc, exclude: Array.Empty<string>(), verbose: false);
    }

    private void CtxExtractTo_Click(object sender, RoutedEventArgs e) => ToolbarExtract_Click(sender, e);

    /// <summary>
    /// Decompresses the selected entry on a worker thread, writes it to a temporary file that keeps
    /// its extension, and opens that file in the image viewer. The GUID in the name keeps repeated
    /// previews from colliding.
    /// </summary>
    private async void CtxImagePreview_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_archivePath))
            return;
        if (FileGrid.SelectedItem is not ArchiveBrowserRow row || row.Entry is null)
            return;

        SetBusy(true);
        try
        {
            var bytes = await Task.Run(() =>
            {
                var rd = new TonArchiveReader(new TonExtractOptions
                {
                    Password = _password,
                    Log = _ => { }
                });
                return rd.ReadEntryUncompressed(_archivePath, row.Entry);
            });

            var tmp = Path.Combine(Path.GetTempPath(), "winton_preview_" + Guid.NewGuid().ToString("N") + Path.GetExtension(row.Entry.RelativePath));
            await File.WriteAllBytesAsync(tmp, bytes);
            var rel = row.Entry.RelativePath.Replace('/', Path.DirectorySeparatorChar);
            var win = new ImageViewerWindow("Image — " + rel, rel, tmp, true);
            AttachDialogOwner(win);
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            ThemedMessage.Show(this, GuiFeedback.FormatException(ex), "Image preview", MessageSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Log-panel counterpart of ApplyPreviewVisibility: visible means a 140-pixel row with a 100
    /// minimum, hidden means a zero-height row.
    /// </summary>
    private void ApplyLogVisibility(bool visible)
    {
        _logVisibilitySync = true;
        try
        {
            MenuShowLog.IsChecked = visible;
            LogShowCheck.IsChecked = visible;
            LogPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            LogRowDefinition.Height = visible ? new GridLength(140) : new GridLength(0);
            LogRowDefinition.MinHeight = visible ? 100 : 0;
        }
        finally
        {
            _logVisibilitySync = false;
        }
    }

    private void LogVisibility_MenuChanged(object sender, RoutedEventArgs e)
    {
        if (_logVisibilitySync)
            return;
        if (sender is MenuItem mi)
            ApplyLogVisibility(mi.IsChecked);
    }

    private void LogVisibility_CheckChanged(object sender, RoutedEventArgs e)
    {
        if (_logVisibilitySync)
            return;
        ApplyLogVisibility(LogShowCheck.IsChecked == true);
    }

    private void LogHideButton_Click(object sender, RoutedEventArgs e) => ApplyLogVisibility(false);
}
