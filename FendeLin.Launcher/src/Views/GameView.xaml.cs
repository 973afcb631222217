/*
 * Clips bordered elements in the game view so their content cannot paint past the rounded corners,
 * and reapplies the clip whenever a border loads or resizes.
 */
using FendeLin.Launcher.Audio;
using FendeLin.Launcher.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FendeLin.Launcher.Views;
public partial class GameView : UserControl
{
    public GameView()
    {
        InitializeComponent();
    }

    private static void ApplyRoundedClip(Border? b)
    {
        if (b is null) return;
        // Uses the largest of the four corner radii for a uniform clip; radii 4, 8, 0 and 2 give
        // 8.
        var r = Math.Max(
            Math.Max(b.CornerRadius.TopLeft, b.CornerRadius.TopRight),
            Math.Max(b.CornerRadius.BottomRight, b.CornerRadius.BottomLeft));
        // A border with no radius or not yet measured gets no clip.
        if (r <= 0 || b.ActualWidth <= 0 || b.ActualHeight <= 0)
        {
            b.Clip = null;
            return;
        }
        b.Clip = new RectangleGeometry(new Rect(0, 0, b.ActualWidth, b.ActualHeight), r, r);
    }

    private void RoundedBorder_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Border b)
            ApplyRoundedClip(b);
    }

    private void RoundedBorder_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Border b)
            ApplyRoundedClip(b);
    }
}
