/*
 * Shows progress for a cancellable async operation whose CancellationTokenSource is passed in by
 * the caller. ReportProgress can be called from any thread and updates a status line and two bars.
 * Cancel, or any close attempt before OperationCompleted is set to true, cancels that token. The
 * caller must set OperationCompleted before closing the window.
 */
using System;
using System.Threading;
using System.Windows;
using Ton.Core.Archive;

namespace WinTON;

public partial class OperationProgressWindow : Window
{
    private readonly CancellationTokenSource _cts;

    /// <summary>
    /// True when the async operation finished successfully. Used so the user cannot close the dialog before completion
    /// (close is blocked while <see cref="OperationCompleted"/> is false); <see cref="Window.DialogResult"/> stays unset.
    /// </summary>
    public bool OperationCompleted { get; set; }

    public OperationProgressWindow(string title, CancellationTokenSource cts, bool showBackgroundButton = true)
    {
        InitializeComponent();
        Title = title;
        _cts = cts;
        OverallBar.IsIndeterminate = true;
        if (!showBackgroundButton)
            BackgroundBtn.Visibility = Visibility.Collapsed;
    }

    public void ReportProgress(ArchiveProgress progress)
    {
        // Worker-thread calls re-enter on the UI thread through a blocking Invoke, so the reporter
        // waits until the display is updated.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ReportProgress(progress));
            return;
        }

        StatusText.Text = progress.Status;
        // A null fraction leaves its bar unchanged; a value like 1.3 clamps to 1.0 and shows as
        // 100.
        if (progress.OverallFraction is { } o)
        {
            OverallBar.IsIndeterminate = false;
            OverallBar.Value = Math.Clamp(o, 0.0, 1.0) * 100.0;
        }

        if (progress.FractionComplete is { } f)
        {
            Bar.IsIndeterminate = false;
            Bar.Value = Math.Clamp(f, 0.0, 1.0) * 100.0;
        }
    }

    private void Background_Click(object sender, RoutedEventArgs e)
    {
        // Re-enables the owner, or the main window if there is no owner, so work can continue
        // while this window stays minimized.
        if (Owner != null)
            Owner.IsEnabled = true;
        else
        {
            var mw = Application.Current?.MainWindow;
            if (mw != null && mw != this)
                mw.IsEnabled = true;
        }

        WindowState = WindowState.Minimized;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CancelBtn.IsEnabled = false;
        _cts.Cancel();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!OperationCompleted)
        {
            // A close attempt is refused but requests cancellation; only a close after
            // OperationCompleted is set succeeds.
            e.Cancel = true;
            _cts.Cancel();
            CancelBtn.IsEnabled = false;
        }

        base.OnClosing(e);
    }
}
