/*
 * Declares the packaged Aileron font families the main window uses for interface text and for
 * figures, each with system fallbacks, plus a one-second interval; all are static, so each is
 * built once and shared by every window instance.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using IOPath = System.IO.Path;

namespace TidyTank;

/// <summary>
/// The main window.
/// </summary>
public sealed partial class MainWindow : Window
{
    private static readonly TimeSpan MapEvery = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The part before # locates the font file in the app package and the part after names the face
    /// inside it; if that face cannot be used, text falls back through the comma-separated list in
    /// order, Segoe UI Variable then Segoe UI.
    /// </summary>
    private static FontFamily UiFont { get; } =
        new("ms-appx:///Assets/Fonts/Aileron-Regular.otf#Aileron, Segoe UI Variable, Segoe UI");

    /// <summary>
    /// Each weight points at its own file and face name rather than sharing the regular file.
    /// </summary>
    private static FontFamily UiSemiBoldFont { get; } =
        new("ms-appx:///Assets/Fonts/Aileron-SemiBold.otf#Aileron SemiBold, Segoe UI Variable, Segoe UI");

    private static FontFamily UiBoldFont { get; } =
        new("ms-appx:///Assets/Fonts/Aileron-Bold.otf#Aileron Bold, Segoe UI Variable, Segoe UI");

    /// <summary>
    /// Figure fonts differ from the interface ones only by trying Segoe UI Variable Display before
    /// the other fallbacks.
    /// </summary>
    private static FontFamily FigureFont { get; } =
        new("ms-appx:///Assets/Fonts/Aileron-Regular.otf#Aileron, Segoe UI Variable Display, Segoe UI Variable, Segoe UI");

    private static FontFamily FigureSemiBoldFont { get; } =
        new("ms-appx:///Assets/Fonts/Aileron-SemiBold.otf#Aileron SemiBold, Segoe UI Variable Display, Segoe UI Variable, Segoe UI");

    private static FontFamily FigureBoldFont { get; } =
        new("ms-appx:///Assets/Fonts/Aileron-Bold.otf#Aileron Bold, Segoe UI Variable Display, Segoe UI Variable, Segoe UI");
}
