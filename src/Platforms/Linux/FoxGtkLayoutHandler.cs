/*
 * Lets a Fox-managed loop on the GTK frame clock do the layout for the root of each MAUI
 * ContentPage, in place of the backend's own layout pass. Connecting marks the panel as externally
 * managed through reflection, then polls on idle until it finds the Gtk.Window. It then installs a
 * tick callback that measures and arranges the panel whenever the window size changes, the
 * backend's LayoutDirty flag is set or a relayout was queued. For MainPage, the same tick also
 * restores the saved window size and maximized state and writes changes back to Preferences, with
 * throttling. Disconnecting removes the tick, clears the flag, flushes any pending size and resets
 * all per-connection state.
 */
using Gdk;
using Gtk;
using GLib;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platforms.Linux.Gtk4.Handlers;
using Microsoft.Maui.Platforms.Linux.Gtk4.Platform;
using System.Reflection;
using Microsoft.Maui.Storage;
using Environment = System.Environment;

namespace FoxNotes.Linux;

/// <summary>
/// Layout gestionado por Fox en el loop GTK.
///
/// Para la raíz de cada página se marca el GtkLayoutPanel como gestionado
/// externamente y se mide/arranca con CrossPlatformMeasure()/CrossPlatformArrange()
/// desde el tick callback de la ventana. Si la marca no está disponible o no se
/// encuentra la Gtk.Window, se deja el layout base del backend como fallback.
/// En la ventana principal también se restaura y guarda su tamaño y estado.
/// </summary>
public sealed class FoxGtkLayoutHandler : LayoutHandler
{
    /// <summary>
    /// Looked up once by reflection and null when the backend has no such property;
    /// TrySetBoolProperty then returns false and the handler keeps the base layout.
    /// </summary>
    private static readonly PropertyInfo? IsExternallyManagedProperty =
        typeof(GtkLayoutPanel).GetProperty(
            "IsExternallyManaged",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    // Marca LayoutDirty del backend. Cuando está activa se fuerza un arrange
    // aunque el tamaño de la ventana no haya cambiado.
    private static readonly PropertyInfo? LayoutDirtyProperty =
        typeof(GtkLayoutPanel).GetProperty(
            "LayoutDirty",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Zero means no tick callback is installed; the idle poll in ConnectHandler stops once this is
    /// nonzero.
    /// </summary>
    private uint _tickCallbackId;
    private Gtk.Window? _window;
    private GtkLayoutPanel? _connectedPlatformView;
    private bool _ownsPageRoot;
    private bool _isPrimaryWindow;
    private bool _windowStateRestored;
    /// <summary>
    /// Counts ticks after a restore during which nothing is written to Preferences;
    /// TrackPrimaryWindowState counts it down from 24.
    /// </summary>
    private int _windowStateRestoreGraceFrames;
    /// <summary>
    /// Null until the first restore or reconcile, so the first comparison in
    /// TrackPrimaryWindowState always sees a change.
    /// </summary>
    private bool? _lastObservedMaximized;
    /// <summary>
    /// Starts true so the first tick with a usable size arranges even when nothing else asks for
    /// it.
    /// </summary>
    private bool _layoutRequested = true;
    private string _ownerTag = "page";
    /// <summary>
    /// The pending normal size stays -1 until a size of at least 800x600 is seen.
    /// </summary>
    private int _pendingNormalWidth = -1;
    private int _pendingNormalHeight = -1;
    private bool _normalSizeDirty;
    /// <summary>
    /// Millisecond timestamp from Environment.TickCount64, used to keep size writes at least 250 ms
    /// apart.
    /// </summary>
    private long _lastWindowSizeWriteMs;

    private const string WindowWidthPreference = "LinuxMainWindowWidth";
    private const string WindowHeightPreference = "LinuxMainWindowHeight";
    private const string WindowMaximizedPreference = "LinuxMainWindowMaximized";

    protected override void ConnectHandler(GtkLayoutPanel platformView)
    {
        // Solo la raíz de una ContentPage queda gestionada por este handler. Si la
        // Gtk.Window no aparece a tiempo, se retira la marca y se usa el layout base.
        _connectedPlatformView = platformView;
        // Only a layout whose direct parent is a ContentPage counts as a page root; nested layouts
        // leave all these fields at their defaults.
        var ownerPage = ((VirtualView as Microsoft.Maui.Controls.Element)?.Parent as ContentPage);
        _ownsPageRoot = ownerPage is not null;
        _ownerTag = ownerPage?.GetType().Name ?? "page";
        _isPrimaryWindow = ownerPage is MainPage;
        var externalReady = false;
        if (_ownsPageRoot)
            externalReady = TrySetBoolProperty(platformView, IsExternallyManagedProperty, true);

        base.ConnectHandler(platformView);

        if (!_ownsPageRoot)
            return;

        _layoutRequested = true;
        System.Console.WriteLine($"[FOX LAYOUT] {_ownerTag} external-layout={externalReady}.");
        if (!externalReady)
        {
            System.Console.WriteLine($"[FOX LAYOUT] {_ownerTag}: backend layout fallback.");
            return;
        }

        // Al conectarse, el panel puede no estar todavía dentro de una Gtk.Window.
        // Se reintenta en idle hasta encontrar la ventana real; tras 60 intentos
        // se deja el layout base como fallback.
        var idleAttempts = 0;
        GLib.Functions.IdleAdd(0, () =>
        {
            // Ends the poll if the handler was disconnected, was reconnected to another panel, or
            // already installed its tick.
            if (VirtualView is null || _connectedPlatformView != platformView || _tickCallbackId != 0)
                return false;

            var window = FindGtkWindow(platformView);
            // When the panel is not yet parented to a Gtk.Window, the MAUI window's native view is
            // tried as a second source.
            if (window is null && ownerPage?.Window?.Handler?.PlatformView is Gtk.Window mauiWindow)
                window = mauiWindow;
            if (window is null)
            {
                // The counter is incremented before the check, so polling gives up on the 60th
                // failed attempt and the panel is handed back to the backend.
                if (++idleAttempts < 60)
                    return true;

                System.Console.WriteLine($"[FOX LAYOUT] {_ownerTag}: Gtk.Window no encontrada; se deja el layout base como fallback.");
                TrySetBoolProperty(platformView, IsExternallyManagedProperty, false);
                return false;
            }
            _window = window;
            if (_isPrimaryWindow)
                RestorePrimaryWindowState(window);

            // Starting at -1 makes the first real size count as a size change.
            var previousWidth = -1;
            var previousHeight = -1;
            _tickCallbackId = platformView.AddTickCallback((widget, clock) =>
            {
                if (VirtualView is null || _connectedPlatformView != platformView || _window is null)
                    return false;

                var (width, height) = GetActualWindowSize(_window);
                // A size below 2 means the window has no allocation yet, so the tick keeps running
                // without arranging.
                if (width < 2 || height < 2)
                    return true;

                var sizeChanged = width != previousWidth || height != previousHeight;
                if (_isPrimaryWindow)
                    TrackPrimaryWindowState(width, height, _window.IsMaximized(), sizeChanged);

                var dirtyRequested = TryGetBoolProperty(platformView, LayoutDirtyProperty);
                if (!sizeChanged && !dirtyRequested && !_layoutRequested)
                    return true;

                previousWidth = width;
                previousHeight = height;
                // Only the first matching cause is named: a size change is reported over a dirty
                // flag, and a dirty flag over a queued request.
                var reason = sizeChanged ? "window-size" : dirtyRequested ? "layout-dirty" : "requested";
                _layoutRequested = false;
                ArrangePageRoot(platformView, width, height, reason);
                return true;
            });
            System.Console.WriteLine($"[FOX LAYOUT] {_ownerTag} monitor id={_tickCallbackId}.");
            return false;
        });
    }

    /// <summary>
    /// Sets both the handler's own request and the backend's LayoutDirty flag, so the next tick
    /// arranges whether or not the backend flag exists; it does nothing for panels that are not
    /// page roots.
    /// </summary>
    public void QueueWindowRelayout(string reason)
    {
        // Fuerza un arrange en el próximo frame del tick callback aunque el
        // tamaño de la ventana no haya cambiado.
        if (!_ownsPageRoot || _connectedPlatformView is null)
            return;

        _layoutRequested = true;
        TrySetBoolProperty(_connectedPlatformView, LayoutDirtyProperty, true);
        System.Console.WriteLine($"[FOX LAYOUT] {_ownerTag} request reason={reason}");
    }

    /// <summary>
    /// Runs once per connection. Saved sizes below 800x600, including the -1 default for a missing
    /// entry, are not applied. The write timestamp is set to now so throttling counts from the
    /// restore.
    /// </summary>
    private void RestorePrimaryWindowState(Gtk.Window window)
    {
        if (_windowStateRestored)
            return;

        _windowStateRestored = true;
        var savedWidth = Preferences.Default.Get(WindowWidthPreference, -1);
        var savedHeight = Preferences.Default.Get(WindowHeightPreference, -1);
        var savedMaximized = Preferences.Default.Get(WindowMaximizedPreference, false);

        if (savedWidth >= 800 && savedHeight >= 600)
        {
            window.SetDefaultSize(savedWidth, savedHeight);
            _pendingNormalWidth = savedWidth;
            _pendingNormalHeight = savedHeight;
        }

        if (savedMaximized)
            window.Maximize();

        _windowStateRestoreGraceFrames = 24;
        _lastObservedMaximized = savedMaximized;
        _lastWindowSizeWriteMs = Environment.TickCount64;
        System.Console.WriteLine($"[FOX WINDOW] restore normal={savedWidth}x{savedHeight} " +
            $"maximized={savedMaximized}");
    }

    private void TrackPrimaryWindowState(int width, int height, bool maximized, bool sizeChanged)
    {
        // During the grace period nothing is recorded. On the tick where the count reaches 0, the
        // maximized preference is reconciled with the real state, and a normal size of at least
        // 800x600 is queued for the next throttled write.
        if (_windowStateRestoreGraceFrames > 0)
        {
            _windowStateRestoreGraceFrames--;
            if (_windowStateRestoreGraceFrames == 0)
            {
                var currentMaximized = Preferences.Default.Get(WindowMaximizedPreference, false);
                if (currentMaximized != maximized)
                    Preferences.Default.Set(WindowMaximizedPreference, maximized);
                _lastObservedMaximized = maximized;
                if (!maximized && width >= 800 && height >= 600)
                {
                    _pendingNormalWidth = width;
                    _pendingNormalHeight = height;
                    _normalSizeDirty = true;
                }
            }
            return;
        }

        if (_lastObservedMaximized != maximized)
        {
            // On entering maximized, any unwritten normal size is dropped, so the maximized
            // dimensions are never recorded as the normal size.
            if (maximized)
                _normalSizeDirty = false;
            Preferences.Default.Set(WindowMaximizedPreference, maximized);
            _lastObservedMaximized = maximized;
            System.Console.WriteLine($"[FOX WINDOW] maximized={maximized}");
        }

        if (!maximized && sizeChanged && width >= 800 && height >= 600)
        {
            _pendingNormalWidth = width;
            _pendingNormalHeight = height;
            _normalSizeDirty = true;
        }

        // El arrastre genera muchas alocaciones intermedias. El tamaño normal se
        // escribe de forma acotada: como mucho cada 250 ms, sin convertir cada
        // frame GTK en una escritura de preferencias.
        if (!maximized && _normalSizeDirty && Environment.TickCount64 - _lastWindowSizeWriteMs >= 250)
            FlushPendingNormalWindowSize();
    }

    /// <summary>
    /// Writes only if a pending size is marked dirty and is at least 800x600. DisconnectHandler
    /// also calls it, without the 250 ms check, so the last size is not lost.
    /// </summary>
    private void FlushPendingNormalWindowSize()
    {
        if (!_normalSizeDirty || _pendingNormalWidth < 800 || _pendingNormalHeight < 600)
            return;
        Preferences.Default.Set(WindowWidthPreference, _pendingNormalWidth);
        Preferences.Default.Set(WindowHeightPreference, _pendingNormalHeight);
        _normalSizeDirty = false;
        _lastWindowSizeWriteMs = Environment.TickCount64;
        System.Console.WriteLine($"[FOX WINDOW] normal-size={_pendingNormalWidth}x{_pendingNormalHeight}");
    }

    private void ArrangePageRoot(GtkLayoutPanel platformView, int width, int height, string reason)
    {
        // Se mide y arranca con el tamaño asignado por GTK a la ventana, sin conversión.
        if (VirtualView is null)
            return;

        try
        {
            TrySetBoolProperty(platformView, LayoutDirtyProperty, false);
            // Invalidating the measure first makes CrossPlatformMeasure compute fresh values
            // instead of reusing a cached size.
            if (VirtualView is VisualElement visual)
                ((IView)visual).InvalidateMeasure();

            platformView.CrossPlatformMeasure(width, height);
            platformView.CrossPlatformArrange(new Rect(0, 0, width, height));
            // La marca se limpia de nuevo para que este arrange no se repita en el siguiente frame.
            TrySetBoolProperty(platformView, LayoutDirtyProperty, false);
            System.Console.WriteLine($"[FOX LAYOUT] {_ownerTag} arranged {width}x{height} reason={reason}");
        }
        catch (System.Exception ex)
        {
            // The exception is logged and swallowed, so the tick keeps running. Because
            // _layoutRequested is already false, the next attempt waits for a size change or a
            // dirty flag.
            System.Console.WriteLine(
                $"[FOX LAYOUT] {_ownerTag} arrange failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Clearing _connectedPlatformView makes any idle or tick callback still queued for this panel
    /// return false and end itself. The reset flags let a later ConnectHandler restore the window
    /// state again.
    /// </summary>
    protected override void DisconnectHandler(GtkLayoutPanel platformView)
    {
        if (_tickCallbackId != 0)
        {
            try
            {
                platformView.RemoveTickCallback(_tickCallbackId);
                System.Console.WriteLine($"[FOX LAYOUT] {_ownerTag} monitor removed " +
                    $"id={_tickCallbackId}.");
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(
                    $"[FOX LAYOUT] {_ownerTag} monitor removal failed: {ex.GetType().Name}: {ex.Message}");
            }

            _tickCallbackId = 0;
        }

        if (_ownsPageRoot)
            TrySetBoolProperty(platformView, IsExternallyManagedProperty, false);

        if (_isPrimaryWindow)
            FlushPendingNormalWindowSize();

        _ownsPageRoot = false;
        _layoutRequested = false;
        _isPrimaryWindow = false;
        _windowStateRestored = false;
        _windowStateRestoreGraceFrames = 0;
        _lastObservedMaximized = null;
        _window = null;
        _connectedPlatformView = null;
        base.DisconnectHandler(platformView);
    }

    /// <summary>
    /// Falls back in order from allocated size to GetWidth/GetHeight to the default size, one
    /// dimension at a time. For example, an allocated width of 0 with GetWidth returning 1024 gives
    /// 1024.
    /// </summary>
    private static (int Width, int Height) GetActualWindowSize(Gtk.Window window)
    {
        var width = window.GetAllocatedWidth();
        var height = window.GetAllocatedHeight();
        if (width < 2)
            width = window.GetWidth();
        if (height < 2)
            height = window.GetHeight();

        if (width < 2 || height < 2)
        {
            window.GetDefaultSize(out var defaultWidth, out var defaultHeight);
            if (width < 2)
                width = defaultWidth;
            if (height < 2)
                height = defaultHeight;
        }

        return (width, height);
    }

    /// <summary>
    /// Returns false when the property is missing, read-only or not bool, or when the setter
    /// throws, and true only after a successful set.
    /// </summary>
    private static bool TrySetBoolProperty(object target, PropertyInfo? property, bool value)
    {
        try
        {
            if (property is null || !property.CanWrite || property.PropertyType != typeof(bool))
                return false;

            property.SetValue(target, value);
            return true;
        }
        catch
        {
            // Si el backend no admite la propiedad, el llamador sigue con el layout base.
            return false;
        }
    }

    /// <summary>
    /// True only when the property exists, is readable, is bool and currently holds true; any
    /// failure reads as false.
    /// </summary>
    private static bool TryGetBoolProperty(object target, PropertyInfo? property)
    {
        try
        {
            return property is not null && property.CanRead &&
                property.PropertyType == typeof(bool) && property.GetValue(target) is true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the widget itself first, then walks up the parent chain, returning null if no
    /// ancestor is a Gtk.Window.
    /// </summary>
    private static Gtk.Window? FindGtkWindow(Widget widget)
    {
        for (var current = widget; current is not null; current = current.GetParent())
        {
            if (current is Gtk.Window window)
                return window;
        }

        return null;
    }
}
