/*
 * ThemeManager: light or dark, following the Windows app theme. Start puts the fonts, the shared
 * styles (fields, separators, buttons, switches, segments) and the theme's brushes into the
 * application's resources, so every
 * SetResourceReference to "TextPrimary", "CardBackground" and the rest follows a switch at once.
 * Changed fires after each switch; Force pins a theme for UI snapshots.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using static System.Windows.Media.Color;
using Microsoft.Win32;

namespace ZalriRa;

/// <summary>
/// Keeps one light-or-dark choice for the whole application and turns it into resources that
/// controls look up by key. Start stores the fonts and shared styles in
/// Application.Current.Resources, then Apply picks the theme and replaces every palette brush
/// there. The theme comes from the value pinned by Force if there is one, and otherwise from the
/// Personalize key in the current user's registry. The styles and FormField refer to the palette
/// keys through DynamicResource, so swapping the entries repaints open windows without any
/// per-window code. A system preference change runs Apply again on the UI dispatcher. Changed then
/// tells code that copied colours through Color or Brush, or set a title bar through ApplyTitleBar,
/// to read them again.
/// </summary>
internal static class ThemeManager
{
    /// <summary>
    /// Registry path under HKEY_CURRENT_USER that ReadsLight opens for both AppsUseLightTheme (the
    /// apps' theme) and SystemUsesLightTheme (the taskbar's).
    /// </summary>
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    /// <summary>
    /// Null means follow the registry; once Force sets it, every later Apply uses it instead.
    /// </summary>
    private static bool? _forced;

    /// <summary>
    /// Set by Apply before Changed fires, so handlers, Color and ApplyTitleBar all see the theme
    /// just chosen.
    /// </summary>
    public static bool IsDark { get; private set; }
    /// <summary>
    /// Raised from Apply, which after the first run is always queued on the UI dispatcher or called
    /// from Force.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Each key becomes an application resource brush of the same name, holding the Light or Dark
    /// colour of its pair; Color reads this table directly rather than the resources.
    /// </summary>
    private static readonly Dictionary<string, (Color Light, Color Dark)> Palette = new()
    {
        ["WindowBackground"] = (FromRgb(0xF3, 0xF3, 0xF3), FromRgb(0x20, 0x20, 0x20)),
        ["CardBackground"] = (FromRgb(0xFF, 0xFF, 0xFF), FromRgb(0x2B, 0x2B, 0x2B)),
        ["CardBorder"] = (FromRgb(0xE0, 0xE0, 0xE0), FromRgb(0x3A, 0x3A, 0x3A)),
        ["MenuBackground"] = (FromRgb(0xF9, 0xF9, 0xF9), FromRgb(0x2C, 0x2C, 0x2C)),
        ["FieldBackground"] = (FromRgb(0xFF, 0xFF, 0xFF), FromRgb(0x1F, 0x1F, 0x1F)),
        ["TextPrimary"] = (FromRgb(0x1A, 0x1A, 0x1A), FromRgb(0xF2, 0xF2, 0xF2)),
        ["TextSecondary"] = (FromRgb(0x5C, 0x5C, 0x5C), FromRgb(0xC5, 0xC5, 0xC5)),
        ["TextTertiary"] = (FromRgb(0x8A, 0x8A, 0x8A), FromRgb(0x9A, 0x9A, 0x9A)),
        ["Quaternary"] = (FromRgb(0xB8, 0xB8, 0xB8), FromRgb(0x5E, 0x5E, 0x5E)),
        ["Separator"] = (FromRgb(0xE5, 0xE5, 0xE5), FromRgb(0x3D, 0x3D, 0x3D)),
        ["Accent"] = (FromRgb(0x00, 0x5F, 0xB8), FromRgb(0x60, 0xCD, 0xFF)),
        ["OnAccent"] = (FromRgb(0xFF, 0xFF, 0xFF), FromRgb(0x00, 0x00, 0x00)),
        ["Green"] = (FromRgb(0x0F, 0x7B, 0x0F), FromRgb(0x6C, 0xCB, 0x5F)),
        ["Orange"] = (FromRgb(0xBC, 0x5B, 0x00), FromRgb(0xFF, 0xA4, 0x4F)),
        ["Red"] = (FromRgb(0xC4, 0x2B, 0x1C), FromRgb(0xFF, 0x99, 0xA4)),
    };

    // The buttons, the on/off switch and the segments of a segmented picker; colours follow the
    // palette through DynamicResource.
    private const string Controls = """
        <ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Style x:Key="PlainButton" TargetType="Button">
            <Setter Property="Background" Value="Transparent"/>
            <Setter Property="Foreground" Value="{DynamicResource TextPrimary}"/>
            <Setter Property="Cursor" Value="Hand"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="Button">
                  <Border Background="{TemplateBinding Background}" Padding="{TemplateBinding Padding}">
                    <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/>
                  </Border>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
          <Style x:Key="PushButton" TargetType="Button">
            <Setter Property="Background" Value="{DynamicResource CardBackground}"/>
            <Setter Property="BorderBrush" Value="{DynamicResource CardBorder}"/>
            <Setter Property="Foreground" Value="{DynamicResource TextPrimary}"/>
            <Setter Property="Padding" Value="12,4"/>
            <Setter Property="FontSize" Value="13"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="Button">
                  <Border x:Name="Face" CornerRadius="4" BorderThickness="1" Background="{TemplateBinding Background}"
                          BorderBrush="{TemplateBinding BorderBrush}" Padding="{TemplateBinding Padding}">
                    <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Face" Property="Opacity" Value="0.85"/></Trigger>
                    <Trigger Property="IsPressed" Value="True"><Setter TargetName="Face" Property="Opacity" Value="0.7"/></Trigger>
                    <Trigger Property="IsEnabled" Value="False"><Setter TargetName="Face" Property="Opacity" Value="0.45"/></Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
          <Style x:Key="ProminentButton" TargetType="Button" BasedOn="{StaticResource PushButton}">
            <Setter Property="Background" Value="{DynamicResource Accent}"/>
            <Setter Property="BorderBrush" Value="{DynamicResource Accent}"/>
            <Setter Property="Foreground" Value="{DynamicResource OnAccent}"/>
          </Style>
          <Style x:Key="LinkButton" TargetType="Button">
            <Setter Property="Foreground" Value="{DynamicResource Accent}"/>
            <Setter Property="Cursor" Value="Hand"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="Button">
                  <TextBlock x:Name="Label" Text="{Binding Content, RelativeSource={RelativeSource TemplatedParent}}"/>
                  <ControlTemplate.Triggers>
                    <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Label" Property="TextDecorations" Value="Underline"/></Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
          <Style x:Key="Switch" TargetType="ToggleButton">
            <Setter Property="Cursor" Value="Hand"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="ToggleButton">
                  <Border x:Name="Track" Width="40" Height="20" CornerRadius="10" BorderThickness="1"
                          Background="Transparent" BorderBrush="{DynamicResource TextSecondary}">
                    <Ellipse x:Name="Knob" Width="12" Height="12" Margin="4,0" HorizontalAlignment="Left"
                             Fill="{DynamicResource TextSecondary}"/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property="IsChecked" Value="True">
                      <Setter TargetName="Track" Property="Background" Value="{DynamicResource Accent}"/>
                      <Setter TargetName="Track" Property="BorderBrush" Value="{DynamicResource Accent}"/>
                      <Setter TargetName="Knob" Property="HorizontalAlignment" Value="Right"/>
                      <Setter TargetName="Knob" Property="Fill" Value="{DynamicResource OnAccent}"/>
                    </Trigger>
                    <Trigger Property="IsEnabled" Value="False"><Setter TargetName="Track" Property="Opacity" Value="0.45"/></Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
          <Style x:Key="Segment" TargetType="RadioButton">
            <Setter Property="Foreground" Value="{DynamicResource TextPrimary}"/>
            <Setter Property="Cursor" Value="Hand"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="RadioButton">
                  <Border x:Name="Face" CornerRadius="5" Padding="10,3" Background="Transparent">
                    <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property="IsChecked" Value="True">
                      <Setter TargetName="Face" Property="Background" Value="{DynamicResource CardBackground}"/>
                    </Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
        </ResourceDictionary>
        """;

    /// <summary>
    /// Requires Application.Current to be non-null. Fonts and styles are stored here only, and
    /// Apply rewrites only the palette keys, so a theme switch leaves these entries in place.
    /// </summary>
    public static void Start()
    {
        var resources = Application.Current.Resources;
        // A comma-separated FontFamily falls back to the later names, so a system without the
        // first font still draws text in the second.
        resources["UiFont"] = new FontFamily("Segoe UI Variable Text, Segoe UI");
        resources["MonoFont"] = new FontFamily("Cascadia Mono, Consolas");
        resources["SymbolFont"] = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        // Stored under a key, so a TextBox gets these setters only when its Style is set to this
        // resource.
        resources["FormField"] = FormField();
        var separator = new Style(typeof(Separator));
        separator.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8, 4, 8, 4)));
        resources["MenuSeparator"] = separator;
        // ProminentButton's BasedOn uses StaticResource, which resolves here only because
        // PushButton is declared above it in the same parsed dictionary.
        resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(Controls));
        // Puts the first palette in place and raises Changed once before the preference handler
        // exists.
        Apply();
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // SystemEvents can raise this on a thread other than the UI one, so Apply is queued on
            // the dispatcher, where the resources and Changed handlers can be touched. Changes in
            // other categories are ignored.
            if (e.Category == UserPreferenceCategory.General) Application.Current.Dispatcher.BeginInvoke(Apply);
        };
    }

    private static Style FormField()
    {
        // Every setter on the brush properties holds a DynamicResourceExtension rather than a
        // brush. A TextBox using this style therefore resolves the key again each time Apply
        // replaces the entry, whereas a fixed brush would keep the first theme.
        var style = new Style(typeof(TextBox));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("FieldBackground")));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextPrimary")));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("CardBorder")));
        return style;
    }

    /// <summary>Pins the theme (UI snapshots draw both).</summary>
    public static void Force(bool dark)
    {
        // Because _forced is checked first in Apply, later system theme changes still run Apply
        // but keep this choice.
        _forced = dark;
        Apply();
    }

    private static void Apply()
    {
        // Worked cases: when not forced and AppsUseLightTheme is 0, ReadsLight gives false, so the
        // theme is dark; a value of 1, a missing value or a missing key all give light.
        var dark = _forced ?? !ReadsLight("AppsUseLightTheme");
        IsDark = dark;
        foreach (var (key, colors) in Palette)
        {
            // A fresh brush replaces each entry instead of recolouring the old one, because
            // DynamicResource references follow the dictionary entry. Freezing makes the brush
            // read-only and usable from any thread.
            var brush = new SolidColorBrush(dark ? colors.Dark : colors.Light);
            brush.Freeze();
            Application.Current.Resources[key] = brush;
        }
        // Fires only after IsDark is set and every key has been replaced, so handlers calling
        // Color or Brush get the new theme throughout.
        Changed?.Invoke();
    }

    /// <summary>
    /// A key outside the palette, such as "UiFont", gives Transparent.
    /// </summary>
    public static Color Color(string key) => Palette.TryGetValue(key, out var c) ? (IsDark ? c.Dark : c.Light) : Colors.Transparent;

    /// <summary>
    /// Prefers the brush Apply stored. When the key holds no brush, as for a font, a style or an
    /// unknown name, a new brush is built from Color, which is Transparent for anything outside the
    /// palette.
    /// </summary>
    public static Brush Brush(string key) => Application.Current.Resources[key] as Brush ?? new SolidColorBrush(Color(key));

    /// <summary>The taskbar follows the system theme, which can differ from the apps' one.</summary>
    public static bool TaskbarIsDark() => !ReadsLight("SystemUsesLightTheme");

    /// <summary>
    /// True unless the value exists as an integer equal to 0, so a missing key, a missing value or
    /// a non-integer value all read as light.
    /// </summary>
    private static bool ReadsLight(string name) =>
        Registry.CurrentUser.OpenSubKey(Personalize)?.GetValue(name) is not int light || light != 0;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// Attribute id passed to DwmSetWindowAttribute; the value sent with it is 1 for a dark title
    /// bar and 0 for a light one.
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20;

    /// <summary>Gives the window's title bar the current theme.</summary>
    public static void ApplyTitleBar(Window window)
    {
        // The handle is zero until the window's native window has been created, and then nothing
        // is sent. The call therefore has effect only once the window has a handle, and it must be
        // repeated after Changed because it reads IsDark at call time.
        var hwnd = new WindowInteropHelper(window).Handle;
        // DWM takes the flag as a 4-byte integer passed by reference, hence the local int and
        // sizeof(int).
        int on = IsDark ? 1 : 0;
        if (hwnd != 0) DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref on, sizeof(int));
    }
}
