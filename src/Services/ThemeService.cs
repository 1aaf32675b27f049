/*
 * Switches the app between dark and light colors by swapping the first merged resource dictionary,
 * then saves the choice in settings.
 */
using System.Windows;

namespace MemoTree.Services;

public static class ThemeService
{
    private const string DarkUri  = "Themes/Colors.Dark.xaml";
    private const string LightUri = "Themes/Colors.Light.xaml";

    public static void Apply(string theme)
    {
        // Any value other than Light, including null, selects the dark colors.
        var uri  = new Uri(theme == "Light" ? LightUri : DarkUri, UriKind.Relative);
        var dict = new ResourceDictionary { Source = uri };
        var merged = Application.Current.Resources.MergedDictionaries;
        // Slot 0 is replaced rather than added to, so repeated switches leave one color dictionary
        // there.
        if (merged.Count > 0) merged[0] = dict;
        else merged.Insert(0, dict);

        AppSettings.Current.Theme = theme;
        AppSettings.Current.Save();
    }

    public static string Current => AppSettings.Current.Theme;
}
