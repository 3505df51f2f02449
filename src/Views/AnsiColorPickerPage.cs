/*
 * Modal page that shows a grid of colour swatches built from a list of hex strings, themed with
 * colours read from Preferences. Every stored or supplied colour goes through SafeColor, so an
 * unparsable value falls back to a fixed hex. Tapping a swatch passes its string to the caller's
 * callback and then pops the modal without animation. Cancel pops it with animation and never
 * invokes the callback. The shared _closing flag makes a second tap during a pop do nothing.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Layouts;

namespace FoxNotes.Views;

public sealed class AnsiColorPickerPage : ContentPage
{
    /// <summary>
    /// Receives the swatch string exactly as it appears in the list, untrimmed, because only
    /// SafeColor trims.
    /// </summary>
    private readonly Action<string> _onSelected;

    /// <summary>
    /// True only while a pop is awaited. It is reset in finally, so the page stays usable if the
    /// pop throws.
    /// </summary>
    private bool _closing;

    public AnsiColorPickerPage(
        IReadOnlyList<string> colors,
        Action<string> onSelected)
    {
        _onSelected = onSelected ?? throw new ArgumentNullException(nameof(onSelected));

        // Each theme value pairs a preference key with a default, and SafeColor repeats that
        // default in case the stored string does not parse.
        var appBg =
            Preferences.Default.Get(
                "AppBgColor",
                "#121212");

        var appText =
            Preferences.Default.Get(
                "AppTextColor",
                "#FFFFFF");

        var titleBg =
            Preferences.Default.Get(
                "TitleBgColor",
                "#1E1E1E");

        var border =
            Preferences.Default.Get(
                "TableBorderColor",
                "#444444");

        Color bgColor =
            SafeColor(
                appBg,
                "#121212");

        Color textColor =
            SafeColor(
                appText,
                "#FFFFFF");

        Color surfaceColor =
            SafeColor(
                titleBg,
                "#1E1E1E");

        Color borderColor =
            SafeColor(
                border,
                "#444444");

        BackgroundColor = bgColor;

        var title = new Label
        {
            Text = "Seleccionar Color ANSI",
            TextColor = textColor,
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };

        var cancelButton = new Button
        {
            Text = "Cancelar",
            BackgroundColor = surfaceColor,
            TextColor = textColor,
            BorderColor = borderColor,
            BorderWidth = 1,
            HeightRequest = 38,
            MinimumWidthRequest = 100
        };

        cancelButton.Clicked += async (_, _) =>
        {
            await CloseAsync();
        };

        // ==============================================
        // GRID FIJO:
        // SIEMPRE 16 COLUMNAS
        // =============================================

        var grid = new Grid
        {
            ColumnSpacing = 4,
            RowSpacing = 4,
            HorizontalOptions = LayoutOptions.Center
        };

        // Every column is a fixed 27 units wide, so the swatch block is the same width whatever
        // the list length.
        const int columns = 16;
        const int buttonSize = 27;

        for (int i = 0; i < columns; i++)
        {
            grid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = buttonSize
                });
        }

        // Rows round up: 20 colours give ceil(20/16) = 2 rows, and 16 give 1. An empty list still
        // gets one empty row because of Math.Max.
        int rows =
            Math.Max(
                1,
                (int)Math.Ceiling(
                    colors.Count / (double)columns));

        for (int r = 0; r < rows; r++)
        {
            grid.RowDefinitions.Add(
                new RowDefinition
                {
                    Height = buttonSize
                });
        }

        for (int i = 0; i < colors.Count; i++)
        {
            string hex = colors[i];

            // Fills row by row. Index 17 lands in column 1 of row 1.
            int column = i % columns;
            int row = i / columns;

            // A malformed entry shows as a black swatch, but its tooltip and callback still carry
            // the raw string.
            var button = new Button
            {
                Text = string.Empty,
                WidthRequest = buttonSize,
                HeightRequest = buttonSize,
                MinimumWidthRequest = buttonSize,
                MinimumHeightRequest = buttonSize,
                Padding = 0,
                Margin = 1,
                BackgroundColor = SafeColor(hex, "#000000"),
                BorderColor = borderColor,
                BorderWidth = 1,
                CornerRadius = 3,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };

            ToolTipProperties.SetText(button, hex);

            // Captures this iteration's local hex, so each button reports its own entry.
            button.Clicked += async (_, _) =>
            {
                await SelectAsync(hex);
            };

            grid.Add(button, column, row);
        }

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition
                {
                    // The star column takes the remaining width, which pushes the auto-sized
                    // cancel button to the right edge.
                    Width = GridLength.Star
                },
                new ColumnDefinition
                {
                    Width = GridLength.Auto
                }
            },
            ColumnSpacing = 12
        };

        header.Add(title, 0, 0);
        header.Add(cancelButton, 1, 0);

        var content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition
                {
                    Height = GridLength.Auto
                },
                new RowDefinition
                {
                    Height = GridLength.Auto
                }
            },
            RowSpacing = 14
        };

        content.Add(header, 0, 0);
        content.Add(grid, 0, 1);

        // ==============================================
        // CONTENEDOR EXTERNO
        // ==============================================

        var outerBorder = new Border
        {
            BackgroundColor = surfaceColor,
            Stroke = new SolidColorBrush(borderColor),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = new CornerRadius(12)
            },
            Padding = 18,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = content
        };

        // The padding keeps the centred border off the window edges.
        Content = new Grid
        {
            Padding = 20,
            Children =
            {
                outerBorder
            }
        };
    }

    /// <summary>
    /// The callback runs before the pop. If the callback throws, the modal stays open and the flag
    /// is still cleared.
    /// </summary>
    private async Task SelectAsync(string hex)
    {
        if (_closing)
            return;

        _closing = true;

        try
        {
            // Writes the selection to the console for tracing.
            Console.WriteLine(
                "[ANSI PICKER] selected=" + hex);

            _onSelected(hex);

            await Navigation.PopModalAsync(false);
        }
        finally
        {
            _closing = false;
        }
    }

    /// <summary>
    /// Animated pop that reports nothing to the caller, so a cancelled pick simply never invokes
    /// the callback.
    /// </summary>
    private async Task CloseAsync()
    {
        if (_closing)
            return;

        _closing = true;

        try
        {
            await Navigation.PopModalAsync();
        }
        finally
        {
            _closing = false;
        }
    }

    /// <summary>
    /// Trims and parses the value. A null, blank or throwing value yields the fallback instead. For
    /// example, " #FF0000 " parses as red. The fallback itself is parsed without a guard, which
    /// holds here because every caller passes a literal hex.
    /// </summary>
    private static Color SafeColor(
        string? value,
        string fallback)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return Color.FromArgb(value.Trim());
            }
        }
        catch
        {
            // ignore
        }

        return Color.FromArgb(fallback);
    }
}
