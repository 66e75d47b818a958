/*
 * Board state lives in Items, which is bound through DataContext, and each item carries its own
 * Location, size, selection and loading flags. The view is set by the TT_Pan translation and the
 * ST_Zoom scale. Mouse handlers on B_Viewport choose between dragging the item under the cursor
 * and panning the board, and the wheel zooms. Generating adds a loading placeholder at once, then
 * a chain of API callbacks fills it in or marks it failed, always on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Modules.Dialogs;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// A board without edges for images: add pictures, move them, pan and zoom the board, and
    /// make a new picture from a selected one and a prompt, placed beside it.
    /// </summary>
    public partial class InfiniteCanvasWindow : Window
    {
        /// <summary>
        /// Spacing in board units between neighbouring pictures, and from the board origin for the
        /// first picture.
        /// </summary>
        private const double Gap = 40;
        /// <summary>
        /// State of one left-button gesture, set on button down and cleared on button up: the item
        /// being dragged, or isPanning when the press landed on empty board, plus the previous
        /// viewport position used to compute each move's delta.
        /// </summary>
        private CanvasImageItem draggedItem;
        private Point lastMousePoint;
        private bool isPanning = false;

        public ObservableCollection<CanvasImageItem> Items { get; } = new ObservableCollection<CanvasImageItem>();

        public InfiniteCanvasWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        private CanvasImageItem SelectedItem => Items.FirstOrDefault(x => x.IsSelected);

        /// <summary>
        /// A new picture goes to the right of the last one.
        /// </summary>
        private Point NextLocation()
        {
            CanvasImageItem last = Items.LastOrDefault();
            // Example: with the last item at (40, 40) and 300 wide, the next one goes to (380,
            // 40); on an empty board it goes to (40, 40). Last means last added, not rightmost.
            return last == null ? new Point(Gap, Gap) : new Point(last.Location.X + last.Width + Gap, last.Location.Y);
        }

        private void Btn_AddImage_Click(object sender, RoutedEventArgs e)
        {
            FileUtils.OpenFileSelect((isSelected, filename) =>
            {
                if (!isSelected)
                {
                    return;
                }
                CanvasImageItem item = CanvasImageItem.CreateUpload(filename, NextLocation());
                item.ImageSource = ImageUtils.getImageSource(filename);
                Items.Add(item);
                // The new picture becomes the only selection, so Generate can use it straight
                // away.
                select(item);
            }, "*.png;*.jpg|*.png;*.jpg");
        }

        private void Btn_Generate_Click(object sender, RoutedEventArgs e)
        {
            CanvasImageItem source = SelectedItem;
            // A placeholder that is still loading has no image yet, so it can't be a source; it
            // gets the same hint as having nothing selected.
            if (source == null || source.IsLoading)
            {
                MessageBoxUtils.Info(LanguageManager.GetString("Canvas_SelectImage"));
                return;
            }
            CanvasPromptDialog dialog = new CanvasPromptDialog { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // The placeholder is added before any request, so the board shows the job while it
            // runs.
            CanvasImageItem result = CanvasImageItem.CreateGenerating(
                new Point(source.Location.X + source.Width + Gap, source.Location.Y), source.Id, dialog.PromptText);
            Items.Add(result);
            generate(source, result, dialog.SelectedResolution);
        }

        /// <summary>
        /// Edits the source picture with the prompt through Nano Banana Pro: submit, poll, then
        /// download the result into the placeholder.
        /// </summary>
        private void generate(CanvasImageItem source, CanvasImageItem result, string resolution)
        {
            var api = new NanoBananaProAPI();
            // _FILE_ nests the file fields: the source picture's path goes as input_image[0], kept
            // apart from the text fields.
            var form = new Dictionary<string, object>
            {
                { "_FILE_", new Dictionary<string, object> { { "input_image[0]", source.ImagePath } } },
                { "prompt", result.Prompt },
                { "resolution", resolution },
                { "aspect_ratio", "auto" },
                { "mode", "banana2" }
            };
            // On failure the placeholder stays on the board, no longer loading, with the error
            // text as its status.
            Action<string> fail = error =>
            {
                result.IsLoading = false;
                result.LoadingStatus = error;
            };
            api.predictions(form, resp =>
            {
                // The task id is msg.id when present, else msg.request_id; an error response or an
                // empty id stops before any polling.
                string taskId = resp.IsError() ? null : resp.IsPathExists("msg.id") ? resp.GetString("msg.id") : resp.GetString("msg.request_id");
                if (string.IsNullOrEmpty(taskId))
                {
                    // Each outcome is marshalled to the UI thread before it touches the item,
                    // which the view is bound to.
                    SysUtils.RunOnMain(() => fail(resp.GetErrorInfo()));
                    return;
                }
                api.query(taskId, queryResp =>
                {
                    string output = queryResp.IsError() ? null : queryResp.GetString("msg.output");
                    if (string.IsNullOrEmpty(output))
                    {
                        SysUtils.RunOnMain(() => fail(queryResp.GetErrorInfo()));
                        return;
                    }
                    // A random 16-digit name in the app's cache/images folder, always with .jpg.
                    string savePath = Path.Combine(SysUtils.GetAppRootPath(), "cache", "images", ComUtils.GenRandNumString(16) + ".jpg");
                    api.downloadImg(output, savePath, downloadResp => SysUtils.RunOnMain(() =>
                    {
                        if (downloadResp.IsError())
                        {
                            fail(downloadResp.GetErrorInfo());
                            return;
                        }
                        result.ImagePath = savePath;
                        result.ImageSource = ImageUtils.getImageSource(savePath);
                        result.IsLoading = false;
                        result.LoadingStatus = "";
                        // Only a successful download raises the score update.
                        MsgBroadcaster.UpdateScoreEvent();
                    }));
                });
            });
        }

        private void select(CanvasImageItem item)
        {
            // Passing null, as a press on empty board does, clears every selection.
            foreach (CanvasImageItem other in Items)
            {
                other.IsSelected = other == item;
            }
        }

        private CanvasImageItem itemAt(MouseEventArgs e)
        {
            // A press on any element inside an item's template inherits the item as its
            // DataContext; anything else gives null.
            return ((e.OriginalSource as FrameworkElement)?.DataContext) as CanvasImageItem;
        }

        private void B_Viewport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            lastMousePoint = e.GetPosition(B_Viewport);
            draggedItem = itemAt(e);
            select(draggedItem);
            isPanning = draggedItem == null;
            // Capturing the mouse keeps move and up events arriving after the pointer leaves the
            // viewport, so the up handler still sees the release.
            B_Viewport.CaptureMouse();
        }

        /// <summary>
        /// Dragging a picture moves it; dragging the empty board moves the view.
        /// </summary>
        private void B_Viewport_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || (draggedItem == null && !isPanning))
            {
                return;
            }
            Point point = e.GetPosition(B_Viewport);
            Vector delta = point - lastMousePoint;
            lastMousePoint = point;
            if (draggedItem != null)
            {
                // The mouse delta is in screen pixels and the item lives in board units, so the
                // delta is divided by the zoom: at scale 2, a 20-pixel move shifts the item 10
                // units.
                draggedItem.Location = draggedItem.Location + delta / ST_Zoom.ScaleX;
            }
            else
            {
                // Panning moves the view itself, so the screen delta is used unscaled.
                TT_Pan.X += delta.X;
                TT_Pan.Y += delta.Y;
            }
        }

        private void B_Viewport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            draggedItem = null;
            isPanning = false;
            B_Viewport.ReleaseMouseCapture();
        }

        /// <summary>
        /// Zooms around the mouse, between a tenth and five times the size.
        /// </summary>
        private void B_Viewport_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            double oldScale = ST_Zoom.ScaleX;
            // Each wheel event multiplies or divides by 1.1, clamped to 0.1–5: at 4.8, one step up
            // gives 5.28, clamped to 5.
            double newScale = Math.Max(0.1, Math.Min(5, oldScale * (e.Delta > 0 ? 1.1 : 1 / 1.1)));
            Point mouse = e.GetPosition(B_Viewport);
            // Keeps the board point under the mouse still. At mouse X 200 and pan 0, going from
            // scale 1 to 1.1 gives pan −20, and that point, 200 units in, is drawn at 200 × 1.1 −
            // 20 = 200.
            TT_Pan.X = mouse.X - (mouse.X - TT_Pan.X) * newScale / oldScale;
            TT_Pan.Y = mouse.Y - (mouse.Y - TT_Pan.Y) * newScale / oldScale;
            ST_Zoom.ScaleX = ST_Zoom.ScaleY = newScale;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // An item that is still generating can't be deleted.
            if (e.Key == Key.Delete && SelectedItem != null && !SelectedItem.IsLoading)
            {
                Items.Remove(SelectedItem);
            }
        }
    }
}
