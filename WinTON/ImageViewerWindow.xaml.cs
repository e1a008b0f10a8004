/*
 * Displays one image file with a caption, optionally deleting that file once the window closes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace WinTON;

public partial class ImageViewerWindow : Window
{
    /// <summary>
    /// An empty string means there is nothing to delete.
    /// </summary>
    private readonly string _tempFileToDelete;

    /// <param name="deleteTempOnClose">When true, <paramref name="imagePath"/> is deleted when the window closes (e.g. temp extract for preview).</param>
    public ImageViewerWindow(string title, string displayPath, string imagePath, bool deleteTempOnClose = false)
    {
        InitializeComponent();
        Title = title;
        CaptionBlock.Text = displayPath;
        _tempFileToDelete = deleteTempOnClose ? imagePath : "";
        var bi = new BitmapImage();
        bi.BeginInit();
        // OnLoad reads the whole image during EndInit and releases the file, which lets OnClosed
        // delete it; Freeze then makes the bitmap read-only. The Uri requires an absolute path.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.UriSource = new Uri(imagePath, UriKind.Absolute);
        bi.EndInit();
        bi.Freeze();
        Picture.Source = bi;
    }

    protected override void OnClosed(EventArgs e)
    {
        try
        {
            // Deletion errors are ignored so that closing always completes and base.OnClosed still
            // runs.
            if (!string.IsNullOrEmpty(_tempFileToDelete) && File.Exists(_tempFileToDelete))
                File.Delete(_tempFileToDelete);
        }
        catch
        {
            // ignore
        }

        base.OnClosed(e);
    }
}
