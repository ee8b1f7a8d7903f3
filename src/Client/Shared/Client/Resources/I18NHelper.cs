/*
 * Loads every embedded resource whose name contains 'locale-' into a per-language table of
 * key-to-text pairs, once, in the static constructor. It serves lookups for the language chosen
 * through SetLanguageFromLocale. The message classes read their texts through Localize, so a
 * language switch changes what they return on their next read.
 */
using System.Reflection;

namespace Shared.Client.Resources;

public static class I18NHelper
{
    public static string CurrentLanguage { get; private set; } = "en";
    private static readonly Dictionary<string, Dictionary<string, string>> _bundle;

    static I18NHelper()
    {
        _bundle = new Dictionary<string, Dictionary<string, string>>();

        IEnumerable<string> resourceBundles =
            Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(r => r.Contains("locale-"));

        foreach (string resource in resourceBundles)
        {
            // Takes the text after the first dash and keeps the part before its first dot; a name
            // such as 'Res.locale-de.json' yields 'de'.
            string? locale = resource.Split("-")[1]?.Split(".")[0];
            // The first resource for a locale wins; later resources with the same locale are
            // skipped.
            if (locale is not null && _bundle.ContainsKey(locale))
            {
                continue;
            }

            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)!;
            using StreamReader reader = new(stream);
            string result = reader.ReadToEnd();
            Dictionary<string, string> values = Utility.Json.Serializer.ToObject<Dictionary<string, string>>(result)!;
            _bundle.Add(locale!, values);
        }

        // When no bundle was found, this is reported through Log.Fatal.
        if (_bundle.Keys.Count == 0)
        {
            Debug.Log.Fatal("Unable to load locale bundle files!");
        }
    }
    
    public static void SetLanguageFromLocale(string locale)
    {
        int firstDashIndex = locale.IndexOf('-');
        string language;
        // 'de-AT' gives 'de'. A string without a dash, or with a dash at index 0, is used whole.
        if (firstDashIndex > 0)
        {
            language = locale.Substring(0, firstDashIndex);
        } else
        {
            language = locale;
        }
        // A language without a loaded bundle falls back to 'en'.
        if (_bundle.ContainsKey(language) is false)
        {
            language = "en";
        }
        CurrentLanguage = language;
    }

    public static string Localize(string key)
    {
        if (_bundle[CurrentLanguage].TryGetValue(key, out string? value))
        {
            return value;
        }
        // A key missing from the current bundle yields an empty string instead of an error.
        return "";
    }

}
