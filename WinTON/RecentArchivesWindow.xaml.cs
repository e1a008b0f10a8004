/*
 * Lists recent archives, newest first, with local times, and returns the chosen path in
 * SelectedPathToOpen. A double-click runs the Open handler, which does nothing while no row is
 * selected.
 */
using System.Windows;
using System.Windows.Input;

namespace WinTON;

public partial class RecentArchivesWindow : Window
{
    private sealed record Row(string Path, string LastOpened);

    public string? SelectedPathToOpen { get; private set; }

    public RecentArchivesWindow()
    {
        InitializeComponent();
        // Sorts by the stored UTC time, which is converted to local time only for display.
        Grid.ItemsSource = RecentArchivesStore.Load()
            .OrderByDescending(x => x.LastOpenedUtc)
            .Select(x => new Row(x.Path, x.LastOpenedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")))
            .ToList();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Row row)
            return;
        SelectedPathToOpen = row.Path;
        DialogResult = true;
        Close();
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Open_Click(sender, e);
}
