/*
 * Stores two user-scoped preferences, the renderer kind and the UI language, in the .NET
 * application settings store through one synchronized shared instance, defaulting to Legacy and
 * Japanese; each property reads and writes the settings indexer under its own name.
 */
using System.Configuration;

namespace StepGeomChecker;

internal sealed class AppSettings : ApplicationSettingsBase
{
    private static readonly AppSettings _default = (AppSettings)Synchronized(new AppSettings());
    public static AppSettings Default => _default;

    [UserScopedSetting]
    [DefaultSettingValue(nameof(RendererKind.Legacy))]
    public RendererKind RendererKind
    {
        get => (RendererKind)this[nameof(RendererKind)];
        set => this[nameof(RendererKind)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue(nameof(UiLanguage.Japanese))]
    public UiLanguage UiLanguage
    {
        get => (UiLanguage)this[nameof(UiLanguage)];
        set => this[nameof(UiLanguage)] = value;
    }
}
