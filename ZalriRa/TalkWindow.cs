/*
 * Shared base for the app's windows: sets title, icon, font and theme-bound colours, and wraps all
 * content in a single-cell frame grid. Callers set Content, which lands in an inner
 * ContentControl, so a chromeless window can lay its own close button over the same cell. In
 * chromeless mode WindowChrome drops the system frame, keeps a 30-unit caption, and clicks on
 * plain surfaces drag the window. Present shows and raises an existing window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using ZalriRa.Native;

namespace ZalriRa;

/// <summary>
/// Base window of the app: theme resource colours, the UI font, and
/// optionally a chromeless frame with its own close button.
/// </summary>
class TalkWindow : Window
{
    /// <summary>
    /// The window's real content; holds the body and, when chromeless, the close button drawn on
    /// top of it.
    /// </summary>
    readonly Grid _frame = new();
    readonly ContentControl _body = new();

    public TalkWindow(string title, bool chromeless = false, bool resizable = false)
    {
        Title = title;
        Icon = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/Assets/ZalriRa.ico"));
        FontFamily = (FontFamily)Application.Current.Resources["UiFont"];
        FontSize = 13;
        // Resource references rather than fixed brushes, so colours follow any later change to
        // these resources.
        SetResourceReference(BackgroundProperty, "WindowBackground");
        SetResourceReference(ForegroundProperty, "TextPrimary");
        // Without resizable the window can be minimized but not resized.
        ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

        _frame.Children.Add(_body);
        // Sets the real Window content; the Content property below hides it and redirects to
        // _body.
        base.Content = _frame;

        if (chromeless)
        {
            // Custom chrome: the close button sits top right and is marked
            // hit-test visible so it can be clicked inside the caption area.
            ResizeMode = ResizeMode.NoResize;
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 30, GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
            });
            var close = CloseButton();
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.VerticalAlignment = VerticalAlignment.Top;
            WindowChrome.SetIsHitTestVisibleInChrome(close, true);
            _frame.Children.Add(close);
            // Only presses on layout surfaces and text start a drag, so buttons keep their clicks;
            // DragMove throws InvalidOperationException when the left button is no longer down,
            // and that is swallowed.
            MouseLeftButtonDown += (_, e) =>
            {
                if (e.OriginalSource is Grid or Border or StackPanel or TextBlock
                    && e.ButtonState == MouseButtonState.Pressed)
                    try { DragMove(); } catch { }
            };
        }
        // Deferred to SourceInitialized because the native window handle exists only from then on.
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }

    /// <summary>
    /// The window body, hosted inside the frame grid beneath the close button.
    /// </summary>
    public new object? Content { get => _body.Content; set => _body.Content = value; }

    /// <summary>
    /// Close button for the chromeless frame; its face turns red on hover.
    /// </summary>
    Button CloseButton()
    {
        var glyph = UI.Symbol("\uE8BB", 10, "TextPrimary");
        var face = new Border
        {
            Width = 46,
            Height = 30,
            Child = glyph,
            Background = Brushes.Transparent,
        };

        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        var button = new Button
        {
            Content = face,
            Style = (Style)Application.Current.Resources["PlainButton"],
            ToolTip = "Close",
        };
        // Hover paints a fixed red face with a white glyph; leaving restores a transparent face
        // and a theme reference for the glyph, so it follows the theme again.
        button.MouseEnter += delegate
        {
            face.Background = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));
            glyph.Foreground = Brushes.White;
        };
        button.MouseLeave += delegate
        {
            face.Background = Brushes.Transparent;
            glyph.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        };
        button.Click += delegate { Close(); };
        return button;
    }

    /// <summary>
    /// Shows the window and brings it to the front; the brief Topmost toggle
    /// pushes it above other windows, then focus is kept.
    /// </summary>
    public void Present()
    {
        // Show comes first so a handle exists for SetForegroundWindow; a minimized window is
        // restored so that activation is visible.
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Win32.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }
}
