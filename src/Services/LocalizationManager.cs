/*
 * Keeps the active language strings globally, Spanish at start; Initialize reapplies the saved
 * code, default "es", through SetLanguage, which also saves it.
 */
using FoxNotes.Resources.Languages;

namespace FoxNotes.Services;

public static class LocalizationManager
{
    public static ILanguage Current { get; private set; } = new Es(); // Español por defecto

    public static void SetLanguage(string langCode)
    {
        // Any other code, such as "fr", falls back to Spanish.
        Current = langCode.ToLower() == "en" ? new En() : new Es();
        Microsoft.Maui.Storage.Preferences.Default.Set("AppLanguage", langCode);
    }

    public static void Initialize()
    {
        string lang = Microsoft.Maui.Storage.Preferences.Default.Get("AppLanguage", "es");
        SetLanguage(lang);
    }
}
