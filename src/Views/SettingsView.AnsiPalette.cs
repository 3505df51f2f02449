/*
 * Paints a grid of color swatches from hex strings, and writes a picked hex color into a
 * GTK-backed entry before closing the picker modal. The drawable places 16 swatches per row and
 * derives the row count from the list length. A commit object carries a captured UI generation,
 * and drops its write when the view has closed or that generation no longer matches the view's
 * current one.
 */
using System.Collections.Generic;
using FoxNotes.Services;
using Gtk;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using AppColor = Microsoft.Maui.Graphics.Color;
using SysMath = System.Math;

namespace FoxNotes.Views
{
    public partial class SettingsView : ContentPage
    {
        private sealed class AnsiPaletteDrawable : IDrawable
        {
            private const int Columns = 16;
            private readonly IReadOnlyList<string> _colors;

            public AnsiPaletteDrawable(IReadOnlyList<string> colors)
            {
                _colors = colors;
            }

            public void Draw(ICanvas canvas, RectF dirtyRect)
            {
                // An empty list or a zero-sized area draws nothing.
                if (_colors.Count == 0 || dirtyRect.Width <= 0 || dirtyRect.Height <= 0)
                    return;

                // Rows round up, so 20 colors give ceil(20/16) = 2 rows and 16 colors give 1.
                int rows = SysMath.Max(1, (int)SysMath.Ceiling(_colors.Count / (double)Columns));
                float cellWidth = dirtyRect.Width / Columns;
                float cellHeight = dirtyRect.Height / rows;

                canvas.FillColor = AppColor.FromArgb("#171717");
                canvas.FillRectangle(dirtyRect);

                for (int i = 0; i < _colors.Count; i++)
                {
                    int column = i % Columns;
                    int row = i / Columns;
                    // Each swatch is inset 1 unit on every side, so the dark background shows as a
                    // 2-unit gap between neighbors.
                    float x = dirtyRect.Left + column * cellWidth + 1;
                    float y = dirtyRect.Top + row * cellHeight + 1;
                    // Clamping keeps swatches at least 1 unit wide and tall when cells are very
                    // small.
                    float width = SysMath.Max(1, cellWidth - 2);
                    float height = SysMath.Max(1, cellHeight - 2);

                    canvas.FillColor = AppColor.FromArgb(_colors[i]);
                    canvas.FillRectangle(x, y, width, height);
                }
            }
        }

        private sealed class NativeColorCommit
        {
            public SettingsView View;
            public int generation;
            public string hexColor;
            public Microsoft.Maui.Controls.Entry target;

            internal void Commit()
            {
                if (View._closeRaised || generation != View._settingsUiGeneration)
                    return;

                try
                {
                    System.Console.WriteLine("[ANSI PICKER] committing native=" + hexColor);

                    // Any other platform view returns early and leaves the modal open.
                    if (target.Handler?.PlatformView is Gtk.Entry nativeEntry)
                    {
                        nativeEntry.SetText(hexColor);
                        System.Console.WriteLine("[ANSI PICKER] native Gtk.Entry updated");
                    }
                    else
                    {
                        string viewType = target.Handler?.PlatformView?.GetType().FullName ?? "null";
                        System.Console.WriteLine("[ANSI PICKER] unexpected platform view=" + viewType);
                        return;
                    }

                    // The modal is hidden and the target cleared only after the native write
                    // succeeds; a thrown exception is logged and leaves both unchanged.
                    View.ColorPickerModal.IsVisible = false;
                    View._targetColorEntry = null;
                    System.Console.WriteLine("[ANSI PICKER] overlay closed");
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("[ANSI PICKER] ERROR " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}
