/*
 * Shows a small drop-down menu under an anchor element that offers three ways to pick an image: a
 * local file, the clipboard, or a previously created image from a history window. Each menu item
 * ends by calling the same selectedCallback with true and a file path. The clipboard item uses
 * TryGetClipboardImage. Both the clipboard check and the history window use the caller's file
 * filter, and IsAllowedImage matches extensions against it.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AIDesktopTools.Modules.Dialogs;

namespace AIDesktopTools.Utils
{
    public static class ImageInputSourcePicker
    {
        /// <summary>
        /// Each filter keeps a display part and a semicolon pattern list, separated by a pipe, and
        /// IsAllowedImage searches the whole string.
        /// </summary>
        public const string DefaultImageFilter =
            "*.png,*.jpg,*.jpeg,*.gif,*.bmp,*.webp|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp";

        public const string RemoveBackgroundImageFilter =
            "*.png,*.jpg,*.jpeg,*.gif,*.bmp,*.webp,*.avif|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.avif";

        /// <summary>
        /// Builds a new ContextMenu on every call and opens it at once; nothing is cached, so each
        /// invocation is independent.
        /// </summary>
        public static void Show(FrameworkElement anchor, Action<bool, string> selectedCallback,
            string fileFilter = DefaultImageFilter)
        {
            // A null callback returns before any menu is built, so nothing is shown.
            if (selectedCallback == null)
            {
                return;
            }

            var menu = new ContextMenu
            {
                PlacementTarget = anchor,
                Placement = PlacementMode.Custom
            };
            // WPF tries these placements in order and uses the first that fits on screen: centred
            // below the anchor, otherwise centred above it. Example: a 100-wide target and a
            // 190-wide menu give a horizontal offset of (100 - 190) / 2 = -45.
            menu.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            {
                var horizontalOffset = (targetSize.Width - popupSize.Width) / 2;
                return new[]
                {
                    new CustomPopupPlacement(new Point(horizontalOffset, targetSize.Height),
                        PopupPrimaryAxis.Vertical),
                    new CustomPopupPlacement(new Point(horizontalOffset, -popupSize.Height),
                        PopupPrimaryAxis.Vertical)
                };
            };
            // StaysOpen false lets a click outside close the menu without choosing anything.
            menu.StaysOpen = false;

            var localFileItem = CreateMenuItem("\uE8B7", LanguageManager.GetString("ImageSource_LocalFile"));
            // The local file choice hands the callback and filter straight to
            // FileUtils.OpenFileSelect, which invokes the callback itself.
            localFileItem.Click += (sender, args) => FileUtils.OpenFileSelect(selectedCallback, fileFilter);

            var clipboardItem = CreateMenuItem("\uE77F", LanguageManager.GetString("ImageSource_Clipboard"));
            clipboardItem.Click += (sender, args) =>
            {
                // On failure the user gets an info message and the callback is not called.
                if (TryGetClipboardImage(fileFilter, out var imagePath))
                {
                    selectedCallback(true, imagePath);
                }
                else
                {
                    MessageBoxUtils.Info(LanguageManager.GetString("Skills_NoClipboardImage"));
                }
            };

            var recentItem = CreateMenuItem("\uE81C", LanguageManager.GetString("ImageSource_RecentCreations"));
            recentItem.Click += (sender, args) =>
            {
                var picker = new ImageHistoryPickerWindow(fileFilter);
                // Without an anchor the dialog is owned by the application's main window, if one
                // exists. The reference check keeps a window from being set as its own owner.
                var owner = anchor == null
                    ? Application.Current?.MainWindow
                    : Window.GetWindow(anchor);
                if (owner != null && !ReferenceEquals(owner, picker))
                {
                    picker.Owner = owner;
                }

                // The callback fires only when the dialog returns true and the chosen path still
                // exists on disk.
                if (picker.ShowDialog() == true && File.Exists(picker.SelectedImagePath))
                {
                    selectedCallback(true, picker.SelectedImagePath);
                }
            };

            menu.Items.Add(localFileItem);
            menu.Items.Add(clipboardItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(recentItem);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Prefers a file copied in a file manager over pixel data. The first file in the drop list
        /// that exists and passes the filter wins. Otherwise clipboard image data is saved by
        /// SysUtils.PasteImage, and true is returned only if that path exists. Any exception is
        /// traced and yields false with a null path.
        /// </summary>
        public static bool TryGetClipboardImage(string fileFilter, out string imagePath)
        {
            imagePath = null;
            try
            {
                if (Clipboard.ContainsFileDropList())
                {
                    StringCollection files = Clipboard.GetFileDropList();
                    imagePath = files.Cast<string>().FirstOrDefault(path =>
                        File.Exists(path) && IsAllowedImage(path, fileFilter));
                    if (!string.IsNullOrEmpty(imagePath))
                    {
                        return true;
                    }
                }

                if (!Clipboard.ContainsImage())
                {
                    return false;
                }

                imagePath = SysUtils.PasteImage();
                return !string.IsNullOrEmpty(imagePath) && File.Exists(imagePath);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[ImageInput] Clipboard read failed: " + ex.Message);
                imagePath = null;
                return false;
            }
        }

        /// <summary>
        /// Matches by case-insensitive substring search of "*" plus the extension, so "photo.PNG"
        /// gives "*.PNG", which is found in "*.png". A null or blank filter falls back to
        /// DefaultImageFilter, and a path with no extension is rejected.
        /// </summary>
        public static bool IsAllowedImage(string imagePath, string fileFilter)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return false;
            }

            var extension = Path.GetExtension(imagePath);
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            var pattern = string.IsNullOrWhiteSpace(fileFilter) ? DefaultImageFilter : fileFilter;
            return pattern.IndexOf("*" + extension, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static MenuItem CreateMenuItem(string glyph, string label)
        {
            // The fixed 22-wide icon column keeps the labels of all items aligned regardless of
            // glyph width.
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Width = 22,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Text = glyph,
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center
            });
            return new MenuItem
            {
                Header = panel,
                MinWidth = 190,
                Padding = new Thickness(10, 7, 10, 7)
            };
        }
    }
}
