using System.Globalization;
using System.Resources;

namespace Jaltedex.Services;

/// <summary>
/// Looks up translated display strings; anything untranslated falls back to the key itself.
/// </summary>
public static class Strings
{
    private const string BaseName = "Jaltedex.Services.Resources.Strings";
    private static readonly ResourceManager Manager =
        new(BaseName, typeof(Strings).Assembly);

    /// <summary>Culture to render strings in; <c>null</c> follows the host locale.</summary>
    public static CultureInfo? Culture { get; set; }

    private static CultureInfo Effective => Culture ?? CultureInfo.CurrentUICulture;

    public static string Get(string key)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        try
        {
            // A key with no entry for the culture or its fallbacks returns the key itself.
            return Manager.GetString(key, Effective) ?? key;
        }
        catch (MissingManifestResourceException)
        {
            return key;
        }
    }

    /// <summary>
    /// Translated text is looked up in the UI culture, but arguments are formatted with the current
    /// culture, which can differ.
    /// </summary>
    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>
    /// Checks only the invariant (neutral) resources and does not catch a missing resource file.
    /// </summary>
    public static bool Has(string key) =>
        !string.IsNullOrEmpty(key) && Manager.GetString(key, CultureInfo.InvariantCulture) is not null;
}
