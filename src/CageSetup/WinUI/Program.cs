/*
 * Resolves brushes and dialog button styles from the running application's resources, and starts
 * the WinUI application. Brush checks the "Dark" theme dictionaries first, then the top-level
 * dictionary, then merged dictionaries two levels deep. Main sets up COM wrappers and a
 * dispatcher-backed synchronization context before creating App.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace CageSetup.WinUI;

static class Theme
{
    public static Microsoft.UI.Xaml.Media.SolidColorBrush Brush(string key)
    {
        var resources = Application.Current?.Resources;
        if (resources is not null)
        {
            if (FindThemed(resources, key) is Microsoft.UI.Xaml.Media.SolidColorBrush themedBrush) return themedBrush;
            if (resources.TryGetValue(key, out var local)
                && local is Microsoft.UI.Xaml.Media.SolidColorBrush localBrush) return localBrush;
            foreach (var dictionary in resources.MergedDictionaries)
            {
                if (dictionary.TryGetValue(key, out var merged)
                    && merged is Microsoft.UI.Xaml.Media.SolidColorBrush mergedBrush) return mergedBrush;
                foreach (var nested in dictionary.MergedDictionaries)
                {
                    if (nested.TryGetValue(key, out var value)
                        && value is Microsoft.UI.Xaml.Media.SolidColorBrush brush) return brush;
                }
            }
        }
        // Reached when there are no application resources or no match, so callers always get a
        // usable opaque brush instead of null.
        return new(Windows.UI.Color.FromArgb(255, 234, 231, 218));
    }

    /// <summary>
    /// Fixed to "Dark", so FindThemed never looks at light theme entries, whatever the system
    /// theme.
    /// </summary>
    public static string ThemeDictionaryKey { get; } = "Dark";

    public static void StyleDialog(Microsoft.UI.Xaml.Controls.ContentDialog dialog)
    {
        var hasPrimary = !string.IsNullOrEmpty(dialog.PrimaryButtonText);
        dialog.PrimaryButtonStyle ??= Style("CagePrimaryButtonStyle");
        dialog.SecondaryButtonStyle ??= Style("CageSoftButtonStyle");
        // The ??= keeps any style already set. With no primary button, the close button gets
        // primary styling, e.g. a dialog with only a close "OK" button shows it emphasized.
        dialog.CloseButtonStyle ??= hasPrimary ? Style("CageSoftButtonStyle") : Style("CagePrimaryButtonStyle");
    }

    static Microsoft.UI.Xaml.Style? Style(string key)
    {
        var resources = Application.Current?.Resources;
        if (resources is null) return null;
        // Lookup exceptions are swallowed, so a failing lookup returns null and the button keeps
        // its default style.
        try
        {
            if (resources.TryGetValue(key, out var value) && value is Microsoft.UI.Xaml.Style style) return style;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Depth-first: this dictionary's "Dark" entry, then each merged dictionary in order. The first
    /// non-null value wins, so a null entry counts as not found.
    /// </summary>
    static object? FindThemed(Microsoft.UI.Xaml.ResourceDictionary dictionary, string key)
    {
        if (dictionary.ThemeDictionaries.TryGetValue(ThemeDictionaryKey, out var themeObject)
            && themeObject is Microsoft.UI.Xaml.ResourceDictionary themed
            && themed.TryGetValue(key, out var value)) return value;
        foreach (var nested in dictionary.MergedDictionaries)
        {
            var found = FindThemed(nested, key);
            if (found is not null) return found;
        }
        return null;
    }
}

public static class Program
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.STAThreadAttribute]
    static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start((p) => {
            // Runs on the UI thread before App is built, so awaits in App code resume on the
            // dispatcher.
            var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            // The Application constructor assigns to the Current property after
            // the created application wraps itself into the required WinRT native
            // interfaces, allowing the WinRT runtime to assume ownership.
            new App();
        });
    }
}
