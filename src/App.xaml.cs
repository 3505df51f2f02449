/*
 * At startup, App reads a saved background colour preference, picks a dark or light native theme
 * from its luminance, and opens the main window. GtkTitleTypography restyles title Labels by
 * finding a SetMarkup method on the native widget through reflection and passing it Pango markup
 * built from the label's text, colour and a point size. Install reapplies that markup whenever the
 * handler, text, colour or visibility changes. Each reapplication is queued on the label's
 * dispatcher, and Apply does nothing until a native view is attached.
 */
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace FoxNotes;

public partial class App : Application
{
	public App()
    {
        InitializeComponent();

        // If no preference has been saved, the default colour is used, which selects the dark
        // theme.
        var savedBg = Preferences.Default.Get("AppBgColor", "#121212");
        UserAppTheme = IsDarkThemeColor(savedBg) ? AppTheme.Dark : AppTheme.Light;

        Console.WriteLine($"[THEME BOOT] appBg={savedBg} native={UserAppTheme}");
    }

    private static bool IsDarkThemeColor(string? value)
    {
        try
        {
            // Blank input falls back to the default, and a bare hex such as "121212" gets a
            // leading '#' so Color.FromArgb accepts it.
            var color = string.IsNullOrWhiteSpace(value) ? "#121212" : value.Trim();
            if (!color.StartsWith("#", StringComparison.Ordinal))
            {
                color = "#" + color;
            }

            var c = Color.FromArgb(color);
            // Channels are in the range 0 to 1. For #121212 each channel is about 0.071, so
            // luminance is about 0.071 and the theme is dark. White gives 1.0, which is light.
            var luminance = (0.2126 * c.Red) + (0.7152 * c.Green) + (0.0722 * c.Blue);
            return luminance < 0.5;
        }
        catch
        {
            // #121212 is very dark, default to dark theme
            return true;
        }
    }

	protected override Window CreateWindow(IActivationState? activationState)
	{
		return new Window(new MainPage()) { Title = "FoxNotes" };
	}
}

/// <summary>
/// Applies bold title typography to page title Labels by setting Pango
/// markup with a given point size on the native GTK widget.
/// </summary>
internal static class GtkTitleTypography
{
    /// <summary>
    /// Install a live binding for one top-level title Label. The binding keeps
    /// the markup correct if the text, color, or visibility changes.
    /// </summary>
    /// <param name="label">MAUI title Label to post-tag.</param>
    /// <param name="pointSize">Title point size.</param>
    /// <param name="tag">Page tag for traceability.</param>
    public static void Install(Label label, double pointSize, string tag)
    {
        if (label == null)
        {
            return;
        }

        // A new handler means a new native widget, which has no markup yet.
        label.HandlerChanged += (_, _) => label.Dispatcher.Dispatch(() =>
            Apply(label, pointSize, tag));
        label.PropertyChanged += (_, e) =>
        {
            // Only changes to these properties alter the generated markup, so other property
            // changes are ignored.
            if (e.PropertyName == Label.TextProperty.PropertyName ||
                e.PropertyName == Label.TextColorProperty.PropertyName ||
                e.PropertyName == VisualElement.IsVisibleProperty.PropertyName)
            {
                label.Dispatcher.Dispatch(() => Apply(label, pointSize, tag));
            }
        };

        // Covers a label that already has a handler when Install is called.
        label.Dispatcher.Dispatch(() => Apply(label, pointSize, tag));
    }

    private static void Apply(Label label, double pointSize, string tag)
    {
        try
        {
            var platformView = label.Handler?.PlatformView;
            if (platformView == null)
            {
                return;
            }

            // Only a SetMarkup overload that takes a single string qualifies.
            var setMarkup = platformView.GetType().GetMethod(
                "SetMarkup",
                new[] { typeof(string) });
            if (setMarkup == null)
            {
                Console.WriteLine($"[GTK TITLE] {tag}: SetMarkup unavailable on {platformView.GetType().FullName}");
                return;
            }

            // Invariant culture keeps '.' as the decimal separator, so 22.5 becomes "22.5" and 24
            // becomes "24".
            var size = pointSize.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            var escaped = EscapeMarkup(label.Text ?? string.Empty);
            var color = ToHexRgb(label.TextColor);
            var markup = $"<span size=\"{size}pt\" weight=\"bold\" " +
                         $"foreground=\"{color}\">{escaped}</span>";
            setMarkup.Invoke(platformView, new object[] { markup });
            Console.WriteLine($"[GTK TITLE] {tag} native={size}pt text='{label.Text}'");
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the label keeps its previous look.
            Console.WriteLine($"[GTK TITLE] {tag} failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static string ToHexRgb(Color color)
    {
        // A null TextColor is treated as white.
        var c = color ?? Colors.White;
        // Math.Round rounds halves to even, so a channel of 0.5 gives 127.5, which becomes 128, or
        // "80".
        int r = (int)Math.Round(Math.Clamp(c.Red, 0f, 1f) * 255d);
        int g = (int)Math.Round(Math.Clamp(c.Green, 0f, 1f) * 255d);
        int b = (int)Math.Round(Math.Clamp(c.Blue, 0f, 1f) * 255d);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// '&amp;' is replaced first so the entities added afterwards are not escaped twice.
    /// </summary>
    private static string EscapeMarkup(string value) =>
        value.Replace("&", "&amp;", StringComparison.Ordinal)
             .Replace("<", "&lt;", StringComparison.Ordinal)
             .Replace(">", "&gt;", StringComparison.Ordinal);
}
