/*
 * Typed lookups of application resources by key. Class-typed getters return null for a missing key
 * or a resource of another type. getThickness and getColor unbox, so they throw instead.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Utils;

public class ThemeUtils
{
    public static SolidColorBrush getSolidColorBrush(string key)
    {
        return GetResource<SolidColorBrush>(key);
    }

    public static Thickness getThickness(string key)
    {
        return (Thickness)Application.Current.TryFindResource(key);
    }

    public static Color getColor(string key)
    {
        return (Color)Application.Current.TryFindResource(key);
    }

    public static BitmapImage getBitmapImage(string key)
    {
        return GetResource<BitmapImage>(key);
    }

    public static string getBitmapPath(string key)
    {
        BitmapImage resource = GetResource<BitmapImage>(key);
        // Null when the resource is missing or has no UriSource.
        return resource?.UriSource?.ToString();
    }

    public static Style getStyle(string key)
    {
        return GetResource<Style>(key);
    }

    private static T GetResource<T>(string key) where T : class
    {
        return Application.Current.TryFindResource(key) as T;
    }
}
