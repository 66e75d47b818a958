/*
 * Lets the user collect up to four reference images and a prompt, then submits them as a Nano
 * Banana generation job and shows, downloads and records the result. A host MoreDetail is handed
 * in through doInit, which picks between the V1 and Pro API objects and must run before doGen or
 * resetCompareImage, since both dereference it. The list selectedImageFiles drives the 2×2 grid:
 * each add, delete or external set rebuilds the grid through UpdateImageGrid, which also pushes
 * the first image and the whole list back to the host. doGen snapshots its inputs, preprocesses
 * images, submits, then chains queryTask and doDownImage; each stage compares its captured run id
 * with currentRunId, so a newer run or CancelGen makes older callbacks return without touching the
 * UI.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using HandyControl.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using TextBox = HandyControl.Controls.TextBox;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_NanoBananaPro : UserControl, INotifyPropertyChanged
    {
        // 属性变更通知
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name; the null-conditional call does nothing when
        /// no binding has subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 父组件
        private MoreDetail? moreDetail;

        /// <summary>
        /// True until the first doInit call finishes, which clears it.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Cap on reference images: AddImages, both picker handlers and SetSkillInputImages enforce
        /// it, and UpdateImageGrid pads the grid up to this count with empty cells.
        /// </summary>
        private const int MAX_IMAGES = 4; // 最大图片数量
        /// <summary>
        /// Handed to ImageUploadPreprocessor.PrepareAsync as maxLongSide when images are prepared
        /// for upload.
        /// </summary>
        private const int MAX_LONG_SIDE = 1204; // 与 docs 对齐的上传长边约束

        // 图片列表
        private List<string> selectedImageFiles = new List<string>();

        /// <summary>
        /// API object from the latest doInit or doGen; CancelGen cancels through it, while each run
        /// keeps its own reference so its callbacks go back to the API that started them.
        /// </summary>
        private NanoBananaProAPI? nanoBananaProAPI;
        /// <summary>
        /// Holds "banana1" for the V1 API or "banana2" for the Pro API; it selects the placeholder
        /// text and compare images and is sent as the mode parameter.
        /// </summary>
        private string currentNanoMode = "banana2";

        // 是否是图生图模式
        private bool isTextToImageMode = false;
        /// <summary>
        /// First image of the list, or empty when the list is empty; doGen checks this file before
        /// submitting.
        /// </summary>
        private string selected_upfile = "";

        /// <summary>
        /// Filled from msg.id in the submit callback, or from msg.request_id when msg.id is empty.
        /// </summary>
        private string task_id = "";
        /// <summary>
        /// Output URL from the last successful query.
        /// </summary>
        private string current_img_url = "";
        /// <summary>
        /// Bitmap of the last downloaded result, returned by getGenImage; null until a download
        /// succeeds.
        /// </summary>
        private BitmapSource? genImageCache;
        /// <summary>
        /// Prompt and first existing input path captured when a run starts; doDownImage reads them
        /// back, so edits made in the UI during the run do not change what gets recorded.
        /// </summary>
        private string runPromptSnapshot = "";
        private string runOriginalInputSnapshot = "";
        /// <summary>
        /// Raised with Interlocked by each doGen and CancelGen and read through Volatile by every
        /// callback. Example: the value is 3, doGen captures 4, CancelGen raises it to 5, and all
        /// run-4 callbacks then return early.
        /// </summary>
        private int currentRunId = 0;

        public MD_NanoBananaPro()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control's own members.
            this.DataContext = this;
        }

        public void doInit(MoreDetail moreDetail)
        {
            // Stored first because UpdateImageGrid and resetCompareImage below dereference it.
            this.moreDetail = moreDetail;
            bool isV1Mode = moreDetail.IsCurrentNanoBananaV1();
            string nextMode = isV1Mode ? "banana1" : "banana2";
            // The API object is rebuilt only when none exists yet or the V1/Pro choice has
            // changed; repeat calls in the same mode keep the current instance.
            if (nanoBananaProAPI == null || currentNanoMode != nextMode)
            {
                nanoBananaProAPI = isV1Mode
                    ? new NanoBananaV1API()
                    : new NanoBananaProAPI("/predictions");
            }
            currentNanoMode = nextMode;

            // 默认进入文生图模式
            isTextToImageMode = true;

            // 如果已经有选中的图片，显示在界面上
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                // A non-empty shared path replaces the whole list with that single image; an empty
                // one leaves the current list as it is.
                selectedImageFiles.Clear();
                selectedImageFiles.Add(MoreDetail.from_selected_upfile);
                selected_upfile = MoreDetail.from_selected_upfile;
                UpdateImageGrid();
            }

            // 显示分享按钮
            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);

            // 更新 Prompt 水印文字
            updatePromptPlaceholder();

            // 如果不是首次进来就重置
            if (!isFirstInit)
            {                            
                // Both this path and the first-call path reset the compare image; the first call
                // also clears isFirstInit.
                resetCompareImage();
                return;
            }

            isFirstInit = false;

            resetCompareImage();
        }

        // 更新 Prompt 的水印文字（根据 banana1/banana2）
        private void updatePromptPlaceholder()
        {
            // The resource key depends on currentNanoMode, so doInit sets the mode before calling
            // this.
            string placeholder = (currentNanoMode == "banana1")
                ? AIDesktopTools.Utils.LanguageManager.GetString("Edit_PromptPlaceholder_V1")
                : AIDesktopTools.Utils.LanguageManager.GetString("Edit_PromptPlaceholder_Pro");
            // Sets the HandyControl attached placeholder, leaving the prompt's text untouched.
            HandyControl.Controls.InfoElement.SetPlaceholder(TB_Prompt, placeholder);
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file-list drags get the copy cursor; any other data gets none.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Paths are passed on unfiltered; AddImages drops missing files, duplicates and
                // anything past the cap.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                AddImages(files);
            }
        }

        // 添加图片（支持多图）
        private void AddImages(string[] files)
        {
            foreach (var f in files)
            {
                // The cap is checked before each file, so once the list is full the tip shows once
                // and the rest are ignored. Example: three images held and three dropped; the
                // first valid new file becomes the fourth, and the check on the next file stops
                // the loop.
                if (selectedImageFiles.Count >= MAX_IMAGES)
                {
                    string maxTip = string.Format(LanguageManager.GetString("Edit_MaxImagesReached"), MAX_IMAGES);
                    MessageBoxUtils.Info(maxTip);
                    break;
                }

                // Missing paths and exact-string duplicates are skipped without using a slot.
                if (File.Exists(f) && !selectedImageFiles.Contains(f))
                {
                    selectedImageFiles.Add(f);
                }
            }

            // The grid is rebuilt even when nothing was added.
            UpdateImageGrid();
        }

        // 根据图片数量更新网格布局
        private void UpdateImageGrid()
        {
            // Cells are rebuilt from scratch each time, which keeps each delete button's Tag equal
            // to its current list position.
            UG_ImageGrid.Children.Clear();

            // With no images the placeholder text and buttons return, the primary path is cleared
            // here and in the shared MoreDetail field, and the host receives an empty list.
            if (selectedImageFiles.Count == 0)
            {
                UG_ImageGrid.Visibility = Visibility.Collapsed;
                G_SingleImagePreview.Visibility = Visibility.Collapsed;
                TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                Btn_Select_Image.Visibility = Visibility.Visible;
                Btn_Patse_Image.Visibility = Visibility.Visible;
                selected_upfile = "";
                MoreDetail.from_selected_upfile = "";
                moreDetail?.NotifyHostedInputImagesChanged(new string[0]);
                return;
            }

            // 始终使用 UniformGrid 展示（固定 2×2）
            UG_ImageGrid.Visibility = Visibility.Visible;
            // The single-image preview stays collapsed in both states; every image goes through
            // the grid.
            G_SingleImagePreview.Visibility = Visibility.Collapsed;
            TBL_Select_Image_Desc.Visibility = Visibility.Collapsed;
            Btn_Select_Image.Visibility = Visibility.Collapsed;
            Btn_Patse_Image.Visibility = Visibility.Collapsed;

            // 显示已有图片
            for (int i = 0; i < selectedImageFiles.Count; i++)
            {
                // Position i becomes both the badge number i+1 and the delete button's Tag.
                var imageCell = CreateImageCell(selectedImageFiles[i], i);
                UG_ImageGrid.Children.Add(imageCell);
            }

            // 补足空位到 4 个
            for (int i = selectedImageFiles.Count; i < MAX_IMAGES; i++)
            {
                // Empty cells fill the remaining slots; two images give two image cells plus two
                // empty cells.
                var emptyCell = CreateEmptyCell(i);
                UG_ImageGrid.Children.Add(emptyCell);
            }

            // 更新 selected_upfile（第一张图仍作为主图传递给 moreDetail）
            if (selectedImageFiles.Count > 0)
            {
                // The first image is the primary one passed to the host's upload preview, and the
                // host is also told about the full list.
                selected_upfile = selectedImageFiles[0];
                moreDetail!.showUploadPreview(selected_upfile);
                // Reached only when moreDetail is set, because the line above already dereferences
                // it.
                moreDetail?.NotifyHostedInputImagesChanged(selectedImageFiles);
            }
        }

        // 创建图片单元格
        private Border CreateImageCell(string imagePath, int index)
        {
            // Builds a filled cell: dashed outline, uniformly scaled preview, centred number badge
            // and a top-right delete button.
            var border = new Border
            {
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(5),
                Background = ThemeUtils.getSolidColorBrush("SCB_2")
            };

            var grid = new Grid();

            // 虚线矩形背景（与主上传区一致，需 HitTest 透明避免拦截拖拽）
            var cell_rect = new System.Windows.Shapes.Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                StrokeThickness = 0.75,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                RadiusX = 5,
                RadiusY = 5,
                IsHitTestVisible = false
            };
            // Added first so the preview, badge and delete button draw above the outline.
            grid.Children.Add(cell_rect);

            // 图片预览
            var preview = new Image
            {
                Source = ImageUtils.getImageSource(imagePath),
                Stretch = Stretch.Uniform,
                Margin = new Thickness(4)
            };
            grid.Children.Add(preview);

            // 序号标记
            var numberBorder = new Border
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(180, 50, 120, 255)),
                CornerRadius = new CornerRadius(10)
            };

            // Shows the one-based position, matching the order in which images are sent.
            var numberText = new TextBlock
            {
                Text = (index + 1).ToString(),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            numberBorder.Child = numberText;
            grid.Children.Add(numberBorder);

            // 删除按钮
            var deleteButton = new Border
            {
                Width = 20,
                Height = 20,
                Margin = new Thickness(0, 5, 5, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromArgb(200, 80, 80, 80)),
                CornerRadius = new CornerRadius(10),
                Cursor = Cursors.Hand
            };

            // X 图标
            var deleteIcon = new Canvas
            {
                Width = 7,
                Height = 7,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };

            // Two diagonals across the 7×7 canvas form the X; with hit testing off, clicks reach
            // the surrounding border, which holds the handler.
            var line1 = new System.Windows.Shapes.Line
            {
                X1 = 0,
                Y1 = 0,
                X2 = 7,
                Y2 = 7,
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
            var line2 = new System.Windows.Shapes.Line
            {
                X1 = 7,
                Y1 = 0,
                X2 = 0,
                Y2 = 7,
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };

            deleteIcon.Children.Add(line1);
            deleteIcon.Children.Add(line2);
            deleteButton.Child = deleteIcon;

            // Read back by DeleteImage_Click; the index stays correct only until the next grid
            // rebuild, which creates new buttons.
            deleteButton.Tag = index;
            deleteButton.MouseLeftButtonDown += DeleteImage_Click;
            grid.Children.Add(deleteButton);

            border.Child = grid;
            return border;
        }

        // 创建空位单元格
        private Border CreateEmptyCell(int index)
        {
            // Builds a placeholder cell with select and paste buttons; a click anywhere else on
            // the cell opens the same picker as the select button.
            var border = new Border
            {
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(5),
                Background = ThemeUtils.getSolidColorBrush("SCB_2"),
                Cursor = Cursors.Hand
            };

            var grid = new Grid();

            // 虚线矩形边框（与主上传区一致，需 HitTest 透明避免拦截拖拽）
            var cell_rect = new System.Windows.Shapes.Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                StrokeThickness = 0.75,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                RadiusX = 5,
                RadiusY = 5,
                Fill = ThemeUtils.getSolidColorBrush("SCB_2"),
                IsHitTestVisible = false
            };
            // Unlike the image cell's outline, this one has a themed fill.
            grid.Children.Add(cell_rect);

            var contentStack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // 提示文字
            var hintText = new TextBlock
            {
                Text = LanguageManager.GetString("Edit_RefImageOptional"),
                FontSize = 13.5,
                Foreground = ThemeUtils.getSolidColorBrush("SCB_7"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };
            contentStack.Children.Add(hintText);

            var buttonStack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // 选择按钮
            var btnSelect = new Border
            {
                Width = 28,
                Height = 28,
                Margin = new Thickness(0, 0, 8, 0),
                BorderBrush = ThemeUtils.getSolidColorBrush("SCB_3"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Cursor = Cursors.Hand,
                ToolTip = LanguageManager.GetString("Edit_UploadImage")
            };

            // 设置选择按钮的 Style
            btnSelect.Style = (Style)Application.Current.FindResource("HoverBorderStyle1");

            var selectImage = new Image
            {
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Source = (BitmapImage)Application.Current.FindResource("upload_2")
            };

            // High-quality scaling keeps the bitmap icon smooth when drawn at 14×14.
            RenderOptions.SetBitmapScalingMode(selectImage, BitmapScalingMode.HighQuality);
            btnSelect.Child = selectImage;
            btnSelect.MouseLeftButtonDown += (s, e) => {
                // Goes through the same handler as the main select button, which checks the image
                // cap itself.
                Btn_Select_Image_PreviewMouseLeftButtonDown(s, e);
                e.Handled = true; // 阻止事件冒泡，避免触发父级的 EmptyCell_Click
            };
            buttonStack.Children.Add(btnSelect);

            // 粘贴按钮
            var btnPaste = new Border
            {
                Width = 28,
                Height = 28,
                BorderBrush = ThemeUtils.getSolidColorBrush("SCB_3"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Cursor = Cursors.Hand,
                ToolTip = LanguageManager.GetString("Edit_PasteFromClipboard"),
                Style = (Style)Application.Current.FindResource("HoverBorderStyle1")
            };

            var pasteImage = new Image
            {
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Source = (BitmapImage)Application.Current.FindResource("clipboard")
            };

            RenderOptions.SetBitmapScalingMode(pasteImage, BitmapScalingMode.HighQuality);
            btnPaste.Child = pasteImage;
            btnPaste.MouseLeftButtonDown += (s, e) => {
                // Goes through the main paste handler, which checks the cap and adds only an
                // existing file.
                Btn_Patse_Image_PreviewMouseLeftButtonDown(s, e);
                e.Handled = true; // 阻止事件冒泡，避免触发父级的 EmptyCell_Click
            };
            buttonStack.Children.Add(btnPaste);

            contentStack.Children.Add(buttonStack);

            // 拖拽提示
            var dragHint = new TextBlock
            {
                Width = 180,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 11,
                Foreground = ThemeUtils.getSolidColorBrush("SCB_7"),
                Text = LanguageManager.GetString("Edit_DragDropHint"),
                TextAlignment = TextAlignment.Center
            };
            contentStack.Children.Add(dragHint);

            grid.Children.Add(contentStack);
            border.Child = grid;

            // 点击空位也可以触发选择
            border.MouseLeftButtonDown += EmptyCell_Click;

            return border;
        }

        // 删除图片
        private void DeleteImage_Click(object sender, MouseButtonEventArgs e)
        {
            // The range check ignores an index that is no longer in the list.
            if (sender is FrameworkElement fe && fe.Tag != null)
            {
                int index = (int)fe.Tag;
                if (index >= 0 && index < selectedImageFiles.Count)
                {
                    selectedImageFiles.RemoveAt(index);
                    UpdateImageGrid();
                }
            }
            // Handled in every case so the click stops at the delete button.
            e.Handled = true;
        }

        // 空位点击事件
        private void EmptyCell_Click(object sender, MouseButtonEventArgs e)
        {
            // 触发选择图片操作
            Btn_Select_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void showUploadPreview(bool isShow = true)
        {
            // False clears the list and the primary path. True re-adds selected_upfile if the file
            // still exists; AddImages skips it when it is already listed.
            if (!isShow)
            {
                selectedImageFiles.Clear();
                UpdateImageGrid();
                selected_upfile = "";
                return;
            }

            if (!string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
            {
                AddImages(new[] { selected_upfile });
            }
        }


        private void Img_ClearText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clears the prompt only; images and aspect ratio stay.
            TB_Prompt.Text = "";
        }

        public void resetCompareImage()
        {
            // Needs moreDetail from doInit; the before/after resource pair follows the current
            // mode.
            if (currentNanoMode == "banana1")
            {
                moreDetail!.C_MD_MoreDetail.updateCompareImage("nano_banana1_before", "nano_banana1_after");
            }
            else
            {
                moreDetail!.C_MD_MoreDetail.updateCompareImage("nano_banana_before", "nano_banana_after");
            }
        }

        // 点击操作
        public async void doGen()
        {
            // 图生图模式下必须有图片
            if (!isTextToImageMode && !File.Exists(selected_upfile))
            {
                // Runs only when isTextToImageMode is false and selected_upfile is not an existing
                // file; doInit sets the flag to true, so after doInit this image check does not
                // stop a run.
                moreDetail!.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(LanguageManager.GetString("Edit_PleaseSelectImage"));
                return;
            }

            // A blank prompt stops here, before a run id is taken, so an earlier run keeps going.
            if (string.IsNullOrWhiteSpace(TB_Prompt.Text))
            {
                moreDetail!.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(LanguageManager.GetString("Edit_PleaseEnterPrompt"));
                return;
            }

            // Taking a new id first turns the previous run's pending callbacks into no-ops, then
            // CancelQuery stops its API object.
            int submitRunId = Interlocked.Increment(ref currentRunId);
            nanoBananaProAPI?.CancelQuery();
            bool isV1Mode = moreDetail!.IsCurrentNanoBananaV1();
            // Each run gets a fresh API object, even in the same mode, so it does not share the
            // object the previous run was cancelled through.
            NanoBananaProAPI runApi = isV1Mode
                ? new NanoBananaV1API()
                : new NanoBananaProAPI("/predictions");
            nanoBananaProAPI = runApi;
            currentNanoMode = isV1Mode ? "banana1" : "banana2";

            string resolution = moreDetail!.GetNanoBananaResolution();

            // 获取宽高比
            string aspect_ratio = "auto";
            // Stays "auto" when the combo box is missing or the selected item has no Tag;
            // otherwise the Tag's text is sent.
            if (CB_AspectRatioCompact != null)
            {
                var selectedItem = CB_AspectRatioCompact.SelectedItem as ComboBoxItem;
                if (selectedItem?.Tag != null)
                {
                    aspect_ratio = selectedItem.Tag.ToString()!;
                }
            }

            // The list and prompt are copied now because the user can keep editing while
            // preprocessing and the request are under way.
            List<string> imagesSnapshot = selectedImageFiles.ToList();
            string promptSnapshot = TB_Prompt.Text.Trim();
            runPromptSnapshot = promptSnapshot;
            // First path that still exists on disk, or empty; it is also the single preview and
            // the original image recorded in history.
            runOriginalInputSnapshot = imagesSnapshot.FirstOrDefault(path => !string.IsNullOrEmpty(path) && File.Exists(path)) ?? "";
            Dictionary<string, object>? preparedImages = null;
            string? singlePreview = imagesSnapshot.FirstOrDefault(path => !string.IsNullOrEmpty(path) && File.Exists(path));
            moreDetail!.C_MD_MoreDetail.SetSingleResultMode(true, singlePreview);
            // The progress timer starts before preprocessing, so each failure path below stops it
            // again.
            moreDetail!.C_MD_MoreDetail.startProgressTimer(200);
            if (imagesSnapshot.Count > 0)
            {
                try
                {
                    var prepared = await ImageUploadPreprocessor.PrepareAsync(imagesSnapshot, maxLongSide: MAX_LONG_SIDE, cacheFilePrefix: "temp_nano_banana_img");
                    // After the await, a newer run or CancelGen may have moved the id; this run
                    // then returns silently.
                    if (submitRunId != Volatile.Read(ref currentRunId))
                    {
                        return;
                    }
                    // Each prepared item's Index becomes a key, for example Index 0 gives
                    // input_image[0], mapped to that item's ready file path.
                    preparedImages = prepared.ToDictionary(
                        item => $"input_image[{item.Index}]",
                        item => (object)item.ReadyPath);
                }
                catch (Exception ex)
                {
                    // A superseded run ignores the failure; the current run resets the button and
                    // progress and reports the error.
                    if (submitRunId != Volatile.Read(ref currentRunId))
                    {
                        return;
                    }
                    Trace.WriteLine("❌ NanoBanana 预处理失败: " + ex.Message);
                    moreDetail!.Update_Btn_Run_Status(false);
                    moreDetail!.C_MD_MoreDetail.stopProgress();
                    // InvalidOperationException messages are shown as they are; any other
                    // exception shows a fixed generic message.
                    string message = ex is InvalidOperationException ? ex.Message : "图片预处理失败，请稍后重试";
                    MessageBoxUtils.Error(message);
                    return;
                }
            }

            // Images go under _FILE_ only when at least one was prepared, so a text-only run sends
            // no file entry.
            Dictionary<string, object> parms = new Dictionary<string, object>();
            if (preparedImages != null && preparedImages.Count > 0)
            {
                parms["_FILE_"] = preparedImages;
            }
            parms["prompt"] = promptSnapshot;
            parms["resolution"] = resolution;
            parms["aspect_ratio"] = aspect_ratio;
            parms["safety_filter_level"] = "block_only_high";
            // Sends the mode recomputed above, which can differ from the one doInit chose.
            parms["mode"] = currentNanoMode;

            // Resets the query counter on this run's own API object before submitting.
            runApi.resetQueryCount();
            runApi.predictions(parms, resp =>
            {
                // Responses for a superseded run are dropped before anything is read.
                if (submitRunId != Volatile.Read(ref currentRunId))
                {
                    return;
                }
                string raw = resp.RawData;
                Trace.WriteLine(raw);
                if (!resp.IsError())
                {
                    // With neither msg.id nor msg.request_id present, the run ends with the
                    // localized task error.
                    task_id = resp.GetString("msg.id");
                    if (string.IsNullOrEmpty(task_id))
                    {
                        task_id = resp.GetString("msg.request_id");
                    }
                    if (!string.IsNullOrEmpty(task_id))
                    {
                        // Polling gets the same API object and run id, so the whole chain stays
                        // tied to this run.
                        queryTask(runApi, task_id, submitRunId);
                    }
                    else
                    {
                        moreDetail!.Update_Btn_Run_Status(false);
                        moreDetail!.C_MD_MoreDetail.stopProgress();
                        string errMsg = LanguageManager.GetString("Edit_TaskError");
                        MessageBoxUtils.Error(errMsg);
                    }
                }
                else
                {
                    moreDetail!.Update_Btn_Run_Status(false);
                    moreDetail!.C_MD_MoreDetail.stopProgress();
                    // Falls back to the localized task error when the response carries no error
                    // text.
                    string err = resp.GetErrorInfo();
                    if (string.IsNullOrEmpty(err))
                    {
                        err = LanguageManager.GetString("Edit_TaskError");
                    }
                    MessageBoxUtils.Error(err);
                }
            });
        }

        /// <summary>
        /// Queries the task once through runApi; a non-empty msg.output is downloaded into
        /// cache\images under a name from GenRandNumString(16) with a .jpg suffix, and any other
        /// outcome ends the run.
        /// </summary>
        private void queryTask(NanoBananaProAPI runApi, string taskId, int submitRunId)
        {
            // Does nothing for a null API or a superseded run.
            if (runApi == null || submitRunId != Volatile.Read(ref currentRunId))
            {
                return;
            }

            runApi.query(taskId, resp =>
            {
                if (submitRunId != Volatile.Read(ref currentRunId))
                {
                    return;
                }
                string raw = resp.RawData;
                if (!resp.IsError())
                {
                    string output = resp.GetString("msg.output");
                    if (!string.IsNullOrEmpty(output))
                    {
                        current_img_url = output;
                        string designDir = SysUtils.GetAppRootPath() + @"cache\images";
                        FileUtils.CreateDirectory(designDir);
                        designDir = designDir + @"\" + ComUtils.GenRandNumString(16) + ".jpg";
                        doDownImage(runApi, output, designDir, submitRunId);
                    }
                    else
                    {
                        // 部分接口在 succeeded 后不再回传最终结果字段，这里做幂等兜底
                        Trace.WriteLine($"⚠ NanoBanana query: succeeded 但响应无可用 URL: {raw}");
                        // With no URL the run is closed and the error is shown through RunOnMain.
                        moreDetail!.Update_Btn_Run_Status(false);
                        moreDetail!.C_MD_MoreDetail.stopProgress();
                        SysUtils.RunOnMain(() =>
                        {
                            MessageBoxUtils.Error("任务已完成但未取到结果链接，请稍后在历史中查看或联系客服");
                        });
                    }
                }
                else
                {
                    // An error response closes the run without a message.
                    moreDetail!.Update_Btn_Run_Status(false);
                    moreDetail!.C_MD_MoreDetail.stopProgress();
                }
            });
        }

        /// <summary>
        /// Downloads img_url to file_path through runApi, shows it against the original input, then
        /// records it in saved images and edit history.
        /// </summary>
        private void doDownImage(NanoBananaProAPI runApi, string img_url, string file_path, int submitRunId)
        {
            if (runApi == null || submitRunId != Volatile.Read(ref currentRunId))
            {
                return;
            }

            runApi.downloadImg(img_url, file_path, async (resp2) =>
            {
                // Checked again after the download, since the run may have been replaced while it
                // ran.
                if (submitRunId != Volatile.Read(ref currentRunId))
                {
                    return;
                }
                if (!resp2.IsError())
                {
                    // The snapshot fields are read only after the run-id check, so they still
                    // belong to this run.
                    string promptSnapshot = runPromptSnapshot;
                    string originalInput = runOriginalInputSnapshot;
                    // If the host rejects the compare images, the run is closed and nothing is
                    // cached or saved.
                    if (!moreDetail!.C_MD_MoreDetail.setCompareImages(originalInput, file_path, this))
                    {
                        moreDetail!.Update_Btn_Run_Status(false);
                        moreDetail!.C_MD_MoreDetail.stopProgress();
                        return;
                    }
                    // Cached for getGenImage only after the compare images were accepted.
                    genImageCache = AIDesktopTools.Utils.ImageUtils.getImageSource(file_path);
                    moreDetail!.Update_Btn_Run_Status(false);
                    moreDetail!.C_MD_MoreDetail.stopProgress();

                    try
                    {
                        // Off the UI thread, an existing original input is copied into
                        // cache\NanoBananaPro, and the copy's path goes into a JSON description
                        // with gen_type and desc; without an input, desc holds a placeholder word
                        // in place of the path.
                        string descText = await Task.Run(() =>
                        {
                            string copyPath = "";
                            if (!string.IsNullOrEmpty(originalInput) && File.Exists(originalInput))
                            {
                                string cacheDir = Path.Combine(SysUtils.GetAppRootPath(), "cache", "NanoBananaPro");
                                FileUtils.CreateDirectory(cacheDir);
                                copyPath = Path.Combine(cacheDir, ComUtils.GenRandNumString(16) + ".jpg");
                                File.Copy(originalInput, copyPath);
                            }
                            return new Newtonsoft.Json.Linq.JObject
                            {
                                ["gen_type"] = "NanoBananaProAPI",
                                ["desc"] = "Nano Banana Pro\n\n原图:\n\n" + (!string.IsNullOrEmpty(copyPath) ? copyPath : "无") + "\n\n提示词: " + promptSnapshot
                            }.ToString();
                        });

                        // The saved-image entry gets the result file and the JSON description,
                        // while the edit history gets the original input path itself, not the
                        // copy.
                        SaveImages.AddAndSaveImageItem(file_path, descText);

                        EditHistoryStore.AddHistory(originalInput, file_path, promptSnapshot, "NanoBananaProAPI", "Nano Banana Pro");
                        Trace.WriteLine("✓ 本地历史记录保存成功: " + file_path);
                    }
                    catch (Exception ex)
                    {
                        // Save failures are only traced; the result already on screen stays.
                        Trace.WriteLine("❌ 保存历史记录失败: " + ex.Message);
                        Trace.WriteLine("   堆栈: " + ex.StackTrace);
                    }
                }
                else
                {
                    // A failed download shows a message and closes the run.
                    MessageBoxUtils.Error(LanguageManager.GetString("Edit_DownloadFailed"));
                    moreDetail!.Update_Btn_Run_Status(false);
                    moreDetail!.C_MD_MoreDetail.stopProgress();
                }
            });
        }

        // 用户中断
        public void CancelGen()
        {
            // Raising the id makes every pending callback of the current run return early;
            // CancelQuery then stops the active API object.
            Interlocked.Increment(ref currentRunId);
            nanoBananaProAPI?.CancelQuery();
        }

        // 选中上传
        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // At the cap, the picker is not opened at all.
            if (selectedImageFiles.Count >= MAX_IMAGES)
            {
                string maxTip = string.Format(LanguageManager.GetString("Edit_MaxImagesReached"), MAX_IMAGES);
                MessageBoxUtils.Info(maxTip);
                return;
            }

            // The clicked element goes to ImageInputSourcePicker.Show together with a png/jpg/gif
            // filter.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (is_selected, filename) =>
            {
                if (is_selected)
                {
                    AddImages(new[] { filename });
                    // The shared path is set to the picked file even if AddImages skipped it as a
                    // duplicate, and the next doInit uses it.
                    MoreDetail.from_selected_upfile = filename;
                }

            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (selectedImageFiles.Count >= MAX_IMAGES)
            {
                string maxTip = string.Format(LanguageManager.GetString("Edit_MaxImagesReached"), MAX_IMAGES);
                MessageBoxUtils.Info(maxTip);
                return;
            }

            // PasteImage gives a path or null; only an existing file is added.
            string? pasteFilePath = SysUtils.PasteImage();
            if (pasteFilePath != null && File.Exists(pasteFilePath))
            {
                AddImages(new[] { pasteFilePath });
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the right click goes no further, then the paste button's click is
            // triggered from code.
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }

        public void renGenToTop(string img_file)
        {
            // Replaces every input with the given file, which becomes both the only image and the
            // primary one.
            selectedImageFiles.Clear();
            selectedImageFiles.Add(img_file);
            selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;

            // Only the grid rebuild goes through RunOnMain; the list and paths change on the
            // calling thread.
            SysUtils.RunOnMain(() =>
            {
                UpdateImageGrid();
            });
        }

        public void SetSkillInputImages(IEnumerable<string>? imagePaths)
        {
            // Drops empty or missing paths, removes duplicates ignoring case (first spelling kept)
            // and keeps at most four. Example: a.png, A.PNG, gone.png, b.png gives a.png and
            // b.png; null gives an empty list.
            var images = imagePaths?
                .Where(path => !string.IsNullOrEmpty(path) && File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MAX_IMAGES)
                .ToList() ?? new List<string>();

            selectedImageFiles.Clear();
            selectedImageFiles.AddRange(images);
            // An empty result clears the primary path and the shared field, and the rebuilt grid
            // shows the placeholder.
            selected_upfile = selectedImageFiles.FirstOrDefault() ?? "";
            MoreDetail.from_selected_upfile = selected_upfile;

            SysUtils.RunOnMain(() =>
            {
                UpdateImageGrid();
            });
        }

        public void SetSkillAspectRatio(string? aspectRatio)
        {
            // Null or blank becomes "auto"; a value that matches no Tag leaves the current
            // selection unchanged.
            string target = string.IsNullOrWhiteSpace(aspectRatio) ? "auto" : aspectRatio;
            if (CB_AspectRatioCompact == null)
            {
                return;
            }

            foreach (var item in CB_AspectRatioCompact.Items)
            {
                // Tags are compared ignoring case, and the first match is selected.
                if (item is ComboBoxItem combo && combo.Tag != null && string.Equals(combo.Tag.ToString(), target, StringComparison.OrdinalIgnoreCase))
                {
                    CB_AspectRatioCompact.SelectedItem = combo;
                    return;
                }
            }
        }

        public BitmapSource getGenImage()
        {
            // Returns null until a download has succeeded; the ! only silences the nullable
            // warning.
            return genImageCache!;
        }
    }
}
