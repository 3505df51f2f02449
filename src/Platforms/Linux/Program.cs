/*
 * Builds the MAUI app for a GTK 4 Linux host and starts it. CreateMauiApp registers App as the
 * application type, the Linux essentials, a layout handler and three fonts, then builds. Program
 * hands that built app to its GTK application base through the override, and Main runs it with the
 * command-line arguments.
 */
using Gtk;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platforms.Linux.Gtk4;

namespace FoxNotes.Linux;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        return MauiApp.CreateBuilder(useDefaults: true)
            .UseMauiAppLinuxGtk4<App>()
            .AddLinuxGtk4Essentials()
            .ConfigureMauiHandlers(handlers =>
            {
                // Registers FoxGtkLayoutHandler as the handler for every Controls.Layout in place
                // of the default one.
                handlers.AddHandler<Microsoft.Maui.Controls.Layout, FoxGtkLayoutHandler>();
            })
            .ConfigureFonts(fonts =>
            {
                // The first argument is the bundled font file and the second is the alias that
                // FontFamily values refer to.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                             fonts.AddFont("SpaceMono-Regular.ttf", "SpaceMono");
            })
            .Build();
    }
}

public sealed class Program : Microsoft.Maui.Platforms.Linux.Gtk4.Platform.GtkMauiApplication
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    public static void Main(string[] args) => new Program().Run(args);
}
