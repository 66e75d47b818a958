using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Utils;

public class ElementController
{
    /// <summary>
    /// Raises a left-button press on the border as a real click would: the preview event first,
    /// then the bubbling one unless the preview was handled.
    /// </summary>
    public static void TriggerBorderClickEvent(Border border)
    {
        RaiseLeftButtonDown(border);
    }

    public static void TriggerImageClickEvent(Image image)
    {
        RaiseLeftButtonDown(image);
    }

    /// <summary>
    /// The nearest visual ancestor of type T; null when there is none.
    /// </summary>
    public static T FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        DependencyObject parent = child == null ? null : VisualTreeHelper.GetParent(child);
        while (parent != null && parent is not T)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }
        return parent as T;
    }

    /// <summary>
    /// The first visual descendant of type T, depth first; null when there is none.
    /// </summary>
    public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent == null)
        {
            return null;
        }
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            T found = child as T ?? FindChild<T>(child);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Every visual descendant of type T, depth first.
    /// </summary>
    public static List<T> FindChildControls<T>(DependencyObject parent) where T : DependencyObject
    {
        List<T> result = new List<T>();
        if (parent == null)
        {
            return result;
        }
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t)
            {
                result.Add(t);
            }
            result.AddRange(FindChildControls<T>(child));
        }
        return result;
    }

    private static void RaiseLeftButtonDown(UIElement element)
    {
        MouseButtonEventArgs preview = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
        {
            RoutedEvent = UIElement.PreviewMouseLeftButtonDownEvent,
            Source = element
        };
        element.RaiseEvent(preview);
        if (!preview.Handled)
        {
            element.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonDownEvent,
                Source = element
            });
        }
    }
}
