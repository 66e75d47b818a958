using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AIDesktopTools.Windows;

/// <summary>
/// The render preview alone in its own window while the main window is hidden; Escape hands the
/// key to the render module, which goes back.
/// </summary>
public class PreviewSingleWindow : Window
{
    private readonly Image image = new Image { Stretch = Stretch.Uniform };
    private readonly ProgressBar genIcon = new ProgressBar { IsIndeterminate = true, Height = 4, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
    private MainWindow mainWindow;

    public PreviewSingleWindow()
    {
        Grid grid = new Grid { Background = Brushes.Black };
        grid.Children.Add(image);
        grid.Children.Add(genIcon);
        Content = grid;
        WindowState = WindowState.Maximized;
        KeyDown += (s, e) => mainWindow?.M_WindowRender?.triggerKeyDown(e);
    }

    public void setMainWindow(MainWindow mainWindow)
    {
        this.mainWindow = mainWindow;
    }

    public void SetPreviewImage(Image source)
    {
        image.Source = source.Source;
    }

    /// <summary>
    /// Shows a running bar while a render for this preview is in progress.
    /// </summary>
    public void updateDoGenIcon(bool isGening = false)
    {
        genIcon.Visibility = isGening ? Visibility.Visible : Visibility.Collapsed;
    }
}
