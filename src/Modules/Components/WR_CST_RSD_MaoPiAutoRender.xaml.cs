/*
 * A WPF control that collects a photo of an unfinished room, a room type and a design style, and
 * submits them as one cloud render job. doInit must run once with the shared WR_CloudService
 * before anything else works: it creates the HouseRenewAPI client, fills both combo lists from the
 * localized key arrays and shows the cost on the generate button. doGen checks the inputs and
 * starts simulated progress on the service's windowRender. It then builds form data with resized
 * cache copies of the images and a Chinese prompt, and posts the prediction. A returned task id
 * leads to queryTask, then doDownImage, which hands the image to the render window, while every
 * failure goes through handleGenError. All API callbacks switch back to the UI thread through
 * SysUtils.RunOnMain before they touch controls or shared state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_CST_RSD_MaoPiAutoRender.xaml 的交互逻辑
    /// </summary>
    public partial class WR_CST_RSD_MaoPiAutoRender : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Localization keys for the room-type combo, in display order. The index of each key
        /// equals the combo index of its item, which RefreshLanguage relies on to restore the
        /// selection. The first entry is the default.
        /// </summary>
        internal static readonly string[] EmptyRoomTypeKeys = new[]
        {
            "Room_LivingRoom",
            "Room_Bedroom",
            "Room_DiningRoom",
            "Room_Study",
            "Room_ChildrenRoom",
            "Room_Kitchen",
            "Room_Bathroom"
        };

        /// <summary>
        /// Localization keys for the design-style combo, in display order. The index-to-item
        /// mapping and the first-entry default work the same way as for the room types.
        /// </summary>
        internal static readonly string[] EmptyRoomStyleKeys = new[]
        {
            "Style_Nordic",
            "Style_ModernMinimalist",
            "Style_JapaneseWabiSabi",
            "Style_AmericanCountry",
            "Style_FrenchVintage",
            "Style_Industrial",
            "Style_NewChinese",
            "Style_Cream",
            "Style_LightLuxury"
        };

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raised by the collection property setters so that bindings on this control, which is its
        /// own DataContext, pick up a replaced collection.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private ObservableCollection<CloudConstraintTypeItem> cloudConstraintTypeItems = new ObservableCollection<CloudConstraintTypeItem>();
        /// <summary>
        /// Replacing the whole collection notifies the binding, while changes made to the existing
        /// collection are reported by the ObservableCollection itself. Assigning the same instance
        /// again raises nothing.
        /// </summary>
        public ObservableCollection<CloudConstraintTypeItem> CloudConstraintTypeItems
        {
            get => cloudConstraintTypeItems;
            set
            {
                if (cloudConstraintTypeItems != value)
                {
                    cloudConstraintTypeItems = value;
                    OnPropertyChanged(nameof(CloudConstraintTypeItems));
                }
            }
        }

        private ObservableCollection<EmptyRoomTypeItem> emptyRoomTypeItems = new ObservableCollection<EmptyRoomTypeItem>();
        /// <summary>
        /// Bound to CB_RoomType. RefreshLanguage swaps in a new instance; initEmptyRoomTypes clears
        /// and refills the current one.
        /// </summary>
        public ObservableCollection<EmptyRoomTypeItem> EmptyRoomTypeItems
        {
            get => emptyRoomTypeItems;
            set
            {
                if (emptyRoomTypeItems != value)
                {
                    emptyRoomTypeItems = value;
                    OnPropertyChanged(nameof(EmptyRoomTypeItems));
                }
            }
        }

        private ObservableCollection<EmptyRoomStyleItem> emptyRoomStyleItems = new ObservableCollection<EmptyRoomStyleItem>();
        /// <summary>
        /// Bound to CB_RoomStyle, and handled the same way as the room-type list.
        /// </summary>
        public ObservableCollection<EmptyRoomStyleItem> EmptyRoomStyleItems
        {
            get => emptyRoomStyleItems;
            set
            {
                if (emptyRoomStyleItems != value)
                {
                    emptyRoomStyleItems = value;
                    OnPropertyChanged(nameof(EmptyRoomStyleItems));
                }
            }
        }

        private WR_CloudService wr_CloudService;
        /// <summary>
        /// Mirrors the prompt toggle. It decides whether buildPrompt appends the user's text from
        /// the shared positive-prompt box.
        /// </summary>
        private bool enablePrompt = false;
        private HouseRenewAPI houseRenewAPI;
        /// <summary>
        /// Current selections read by buildPrompt and buildNanoBananaFormData. Either can become
        /// null through SelectionChanged, in which case those methods fall back to the living-room
        /// and Nordic titles.
        /// </summary>
        private EmptyRoomTypeItem curEmptyRoomTypeItem;
        private EmptyRoomStyleItem curEmptyRoomStyleItem;

        /// <summary>
        /// Guards doInit so that only its first call takes effect.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Path of the input photo. An empty or missing file counts as "none", and doGen refuses to
        /// start.
        /// </summary>
        private string constraint_image = "";
        /// <summary>
        /// Path of the optional reference image. It is sent only when File.Exists is true for it.
        /// </summary>
        private string ref_image = "";
        /// <summary>
        /// Set from the prediction response and read by queryTask.
        /// </summary>
        private string currentTaskId = "";

        public WR_CST_RSD_MaoPiAutoRender()
        {
            InitializeComponent();
            // The control binds to its own collection properties.
            this.DataContext = this;
        }

        /// <summary>
        /// Only the first call takes effect. Later calls, even with a different service, return at
        /// once and keep the first service and API client.
        /// </summary>
        public void doInit(WR_CloudService wr_CloudService)
        {
            if (!isFirstInit)
            {
                return;
            }

            isFirstInit = false;
            this.wr_CloudService = wr_CloudService;
            this.houseRenewAPI = new HouseRenewAPI();
            initEmptyRoomTypes();
            initEmptyRoomStyles();
            // The button text is updated here and again on Loaded, because updateScoreTips does
            // nothing until windowRender is available.
            updateScoreTips();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire each time the control is shown again. It re-applies the prompt
            // toggle, the upload preview and the cost text to the shared render window.
            chkEnablePrompt();
            showUploadPreview();
            updateScoreTips();
        }

        private void chkEnablePrompt()
        {
            // Re-applies the toggle's state to the shared prompt input without changing the
            // enablePrompt field.
            if (TOB_EnablePrompt.IsChecked.Value)
            {
                EnablePrompt(true);
            }
            else
            {
                EnablePrompt(false);
            }
        }

        private void updateScoreTips()
        {
            // Before doInit, or without a render window, there is no button to update.
            if (wr_CloudService?.windowRender == null)
            {
                return;
            }

            // The default cost of 18 is used unless the configured value parses as a positive
            // integer. For example "25" gives 25, while "0" or "abc" keeps 18.
            int banana = 18;
            if (int.TryParse(APICost.RunpodComfyAPI_MaoPiAutoRender, out var configuredBanana) && configuredBanana > 0)
            {
                banana = configuredBanana;
            }
            wr_CloudService.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(banana));
        }

        /// <summary>
        /// Clears and refills the existing collection, then selects the first item. The explicit
        /// curEmptyRoomTypeItem assignment sets the current item directly instead of relying on the
        /// SelectionChanged handler.
        /// </summary>
        private void initEmptyRoomTypes()
        {
            EmptyRoomTypeItems.Clear();

            foreach (var key in EmptyRoomTypeKeys)
            {
                EmptyRoomTypeItem item = new EmptyRoomTypeItem();
                item.Title = LanguageManager.GetString(key);
                EmptyRoomTypeItems.Add(item);
            }

            CB_RoomType.SelectedIndex = 0;
            curEmptyRoomTypeItem = EmptyRoomTypeItems[0];
        }

        /// <summary>
        /// Same steps as initEmptyRoomTypes, applied to the style list and CB_RoomStyle.
        /// </summary>
        private void initEmptyRoomStyles()
        {
            EmptyRoomStyleItems.Clear();

            foreach (var key in EmptyRoomStyleKeys)
            {
                EmptyRoomStyleItem item = new EmptyRoomStyleItem();
                item.Title = LanguageManager.GetString(key);
                EmptyRoomStyleItems.Add(item);
            }

            CB_RoomStyle.SelectedIndex = 0;
            curEmptyRoomStyleItem = EmptyRoomStyleItems[0];
        }

        public void Dispose() { }

        /// <summary>跟随软系统语言重建空间类型/风格等下拉选项(保留当前选中项)。</summary>
        public void RefreshLanguage()
        {
            // The indices are captured before the bound collections are replaced, because swapping
            // the items source can change what the combos report as selected.
            int typeIndex = CB_RoomType != null ? CB_RoomType.SelectedIndex : -1;
            int styleIndex = CB_RoomStyle != null ? CB_RoomStyle.SelectedIndex : -1;

            var roomTypes = new ObservableCollection<EmptyRoomTypeItem>();
            foreach (var key in EmptyRoomTypeKeys)
            {
                roomTypes.Add(new EmptyRoomTypeItem { Title = LanguageManager.GetString(key) });
            }
            // Assigning a new collection through the property lets the binding re-point the combo
            // to the freshly localized titles.
            EmptyRoomTypeItems = roomTypes;

            var styles = new ObservableCollection<EmptyRoomStyleItem>();
            foreach (var key in EmptyRoomStyleKeys)
            {
                styles.Add(new EmptyRoomStyleItem { Title = LanguageManager.GetString(key) });
            }
            EmptyRoomStyleItems = styles;

            // Restores the selection by position. This works because both collections come from
            // the same key array: with Kitchen at index 5 selected, the new localized Kitchen is
            // also at index 5.
            if (typeIndex >= 0 && typeIndex < EmptyRoomTypeItems.Count)
            {
                if (CB_RoomType != null && CB_RoomType.SelectedIndex != typeIndex)
                {
                    CB_RoomType.SelectedIndex = typeIndex;
                }
                curEmptyRoomTypeItem = EmptyRoomTypeItems[typeIndex];
            }
            else if (EmptyRoomTypeItems.Count > 0)
            {
                curEmptyRoomTypeItem = EmptyRoomTypeItems[0];
            }

            if (styleIndex >= 0 && styleIndex < EmptyRoomStyleItems.Count)
            {
                if (CB_RoomStyle != null && CB_RoomStyle.SelectedIndex != styleIndex)
                {
                    CB_RoomStyle.SelectedIndex = styleIndex;
                }
                curEmptyRoomStyleItem = EmptyRoomStyleItems[styleIndex];
            }
            else if (EmptyRoomStyleItems.Count > 0)
            {
                curEmptyRoomStyleItem = EmptyRoomStyleItems[0];
            }

            updateScoreTips();
        }

        /// <summary>
        /// Called when a cloud example is picked. It re-syncs the shared prompt input and the cost
        /// text for this mode.
        /// </summary>
        public void OnCloudExampleItem_MouseDownEvent()
        {
            chkEnablePrompt();
            updateScoreTips();
        }

        /// <summary>
        /// Matches by exact ordinal comparison against the current localized titles, so callers
        /// must pass text in the active UI language. An unmatched value leaves that selection
        /// unchanged, and setting SelectedItem also fires the SelectionChanged handler.
        /// </summary>
        public void ApplySkillSelections(string roomType, string designStyle)
        {
            EmptyRoomTypeItem? matchedType = EmptyRoomTypeItems.FirstOrDefault(item => string.Equals(item.Title, roomType, StringComparison.Ordinal));
            if (matchedType != null)
            {
                curEmptyRoomTypeItem = matchedType;
                CB_RoomType.SelectedItem = matchedType;
            }

            EmptyRoomStyleItem? matchedStyle = EmptyRoomStyleItems.FirstOrDefault(item => string.Equals(item.Title, designStyle, StringComparison.Ordinal));
            if (matchedStyle != null)
            {
                curEmptyRoomStyleItem = matchedStyle;
                CB_RoomStyle.SelectedItem = matchedStyle;
            }
        }

        private void Btn_Select_Constraint_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The picker callback stores the chosen path and shows it. The filter limits choices
            // to jpg, png and jpeg files.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (IsOK, img_path) =>
            {
                if (IsOK)
                {
                    constraint_image = img_path;
                    showUploadPreview(true);

                    Task.Run(() =>
                    {
                        Thread.Sleep(100);
                        SysUtils.RunOnMain(() =>
                        {
                            double width = Img_UploadConstraintPreview.ActualWidth;
                            double height = Img_UploadConstraintPreview.ActualHeight;
                        });
                    });
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Clicking the existing preview opens the same picker, so the input photo can be replaced.
        /// </summary>
        private void Img_UploadConstraintPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ImageInputSourcePicker.Show(sender as FrameworkElement, (IsOK, img_path) =>
            {
                if (IsOK)
                {
                    constraint_image = img_path;
                    showUploadPreview(true);
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Takes the first dropped path when the drag enters the area. showUploadPreview then shows
        /// it only if that path is an existing file.
        /// </summary>
        private void G_UploadConstraintImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[]? filePaths = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                constraint_image = filePaths[0];
                showUploadPreview(true);
            }
        }

        /// <summary>
        /// Returns true once the request has been sent, not when the image is ready. It returns
        /// false for the Pub example, a missing input file or a form-building failure. action is
        /// stored as genCallback and invoked only after a successful download.
        /// </summary>
        public bool doGen(Action? action = null)
        {
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.Pub))
            {
                MessageBoxUtils.Info(LanguageManager.GetString("Cloud_StyleComingSoon"));
                return false;
            }

            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectSpaceImage"));
                return false;
            }

            // The gallery is cleared and given a placeholder only when no run is active, so
            // results from a run already in progress are kept.
            if (!wr_CloudService.isGening)
            {
                wr_CloudService.windowRender.CloudGenImages.Clear();
                wr_CloudService.windowRender.CloudGenImages.Add(ThemeUtils.getBitmapPath("boot_bg2"));
            }
            wr_CloudService.isGening = true;
            wr_CloudService.genCallback = action;

            // Starts the simulated progress with one step, matching the single image this mode
            // produces.
            wr_CloudService.windowRender.sim_progress_step = 1;
            wr_CloudService.windowRender.startSimGening(new Dictionary<int, object>()
            {
                { 0, 1 },
            });

            wr_CloudService.startSimProgress();

            wr_CloudService.windowRender.update_Btn_Run_Status(true, LanguageManager.GetString("Cloud_Uploading"));

            // If the form cannot be built, the busy state, the button and the progress are rolled
            // back before returning false.
            Dictionary<string, object>? formData = buildNanoBananaFormData();
            if (formData == null)
            {
                wr_CloudService.windowRender.update_Btn_Run_Status(false, "");
                wr_CloudService.isGening = false;
                wr_CloudService.incParentSimProgressVal();
                return false;
            }

            // Resets the API's query counter so the new task starts from zero.
            houseRenewAPI.resetQueryCount();

            // The response is handled on the UI thread. A successful response must carry the task
            // id at msg.id, otherwise the run ends with an error.
            houseRenewAPI.predictions(formData, (ResponseData resp) =>
            {
                SysUtils.RunOnMain(new Action(() =>
                {
                    if (!resp.IsError())
                    {
                        string taskId = resp.GetString("msg.id");
                        if (!string.IsNullOrEmpty(taskId))
                        {
                            currentTaskId = taskId;
                            wr_CloudService.windowRender.update_Btn_Run_Status(true, LanguageManager.GetString("Cloud_Generating"));
                            queryTask();
                        }
                        else
                        {
                            handleGenError(LanguageManager.GetString("Cloud_TaskIdFailed"));
                        }
                    }
                    else
                    {
                        string errorInfo = resp.GetErrorInfo();
                        handleGenError(string.IsNullOrEmpty(errorInfo) ? LanguageManager.GetString("Cloud_TaskError") : errorInfo);
                    }
                }));
            });

            return true;
        }

        /// <summary>
        /// Builds the request: the "_FILE_" entry maps field names to local file paths, and the
        /// other entries are plain fields. Any exception shows an error box and returns null, which
        /// doGen treats as a failure.
        /// </summary>
        private Dictionary<string, object>? buildNanoBananaFormData()
        {
            try
            {
                Dictionary<string, object> formData = new Dictionary<string, object>();
                Dictionary<string, object> imageMap = new Dictionary<string, object>();
                // The path is built by direct concatenation, so it relies on the app root path
                // ending with a separator.
                string cache_path = SysUtils.GetAppRootPath() + "cache";
                FileUtils.CreateDirectory(cache_path, false);

                // The input is scaled to a longest side of at most 2048 and written to a fixed
                // cache file name, so each run overwrites the previous copy.
                string tempConstraintPath = cache_path + "\\temp_maopi_autorender.jpg";
                ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 2048, tempConstraintPath, null);
                imageMap["input_image"] = tempConstraintPath;

                bool hasReferenceImage = File.Exists(ref_image);
                // The server receives the flag as the string "1" or "0".
                formData["enable_ref"] = hasReferenceImage ? "1" : "0";

                if (hasReferenceImage)
                {
                    string tempReferencePath = cache_path + "\\temp_maopi_autorender_ref.jpg";
                    // The reference image is scaled to a longest side of 1024 and stored under its
                    // own fixed cache name.
                    ImageUtils.ResizeImageByMaxLenAndSave(ref_image, 1024, tempReferencePath, null);
                    imageMap["ref_image"] = tempReferencePath;
                }

                formData["_FILE_"] = imageMap;
                formData["prompt"] = buildPrompt(hasReferenceImage);
                formData["example_type"] = "MaoPiAutoRender";
                formData["image_type"] = "毛坯";
                // These fall back to the first default titles when no item is selected.
                formData["space_type"] = curEmptyRoomTypeItem?.Title ?? LanguageManager.GetString("Room_LivingRoom");
                formData["design_style"] = curEmptyRoomStyleItem?.Title ?? LanguageManager.GetString("Style_Nordic");

                return formData;
            }
            catch (Exception ex)
            {
                MessageBoxUtils.Error(string.Format(LanguageManager.GetString("Cloud_BuildParamFailed"), ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Builds the Chinese prompt from the base sentence with the style and room type, an extra
        /// clause when a reference image exists, and any user text. Each option uses its own
        /// joining phrase, and a final "。" closes the prompt. For example, Nordic, Bedroom, no
        /// reference and "warm lights" gives the base sentence + "，其他要求是：warm lights" + "。".
        /// </summary>
        private string buildPrompt(bool hasReferenceImage)
        {
            string roomType = curEmptyRoomTypeItem?.Title ?? LanguageManager.GetString("Room_LivingRoom");
            string designStyle = curEmptyRoomStyleItem?.Title ?? LanguageManager.GetString("Style_Nordic");
            // User text is taken only when the toggle is on or the window is hosted in skills;
            // otherwise it is empty. A null anywhere in the chain becomes "" on the next line.
            string suffix = enablePrompt || (wr_CloudService?.windowRender?.IsHostedInSkills ?? false) ? wr_CloudService?.windowRender?.TB_PosText?.Text : "";
            suffix = suffix?.Trim() ?? "";

            string prompt = "这个空间是【毛坯】，我希望重新设计为【" + designStyle + "】风格的【" + roomType + "】，需要完成硬装、软装家具和装饰设计，并保持原始空间结构、视角、门窗位置和画面比例";

            if (hasReferenceImage)
            {
                prompt += "。请根据参考图来生成，参考其设计风格、材质、色彩、灯光和软装语言，但不要复制参考图的空间结构，必须保持输入空间图片的视角、门窗位置和空间比例";
            }

            if (!string.IsNullOrEmpty(suffix))
            {
                prompt += hasReferenceImage ? "。具体要求是：" + suffix : "，其他要求是：" + suffix;
            }

            prompt += "。";

            return prompt;
        }

        /// <summary>
        /// Makes one query call for currentTaskId. An empty id ends the run with an error instead
        /// of calling the API.
        /// </summary>
        private void queryTask()
        {
            if (string.IsNullOrEmpty(currentTaskId))
            {
                handleGenError(LanguageManager.GetString("Cloud_TaskIdEmpty"));
                return;
            }

            houseRenewAPI.query(currentTaskId, (ResponseData resp) =>
            {
                SysUtils.RunOnMain(new Action(() =>
                {
                    if (!resp.IsError())
                    {
                        // An error-free response without an image URL is still treated as a failed
                        // run.
                        string img_url = HouseRenewAPI.ExtractGeneratedImageUrl(resp);
                        if (!string.IsNullOrEmpty(img_url))
                        {
                            string img_dir = SysUtils.GetAppRootPath() + "cache\\images";
                            FileUtils.CreateDirectory(img_dir, false);
                            // Each result gets a random 16-character name under cache\images, so
                            // earlier results are not overwritten.
                            img_dir = img_dir + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                            doDownImage(img_url, img_dir);
                        }
                        else
                        {
                            handleGenError(LanguageManager.GetString("Cloud_NoImageGenerated"));
                        }
                    }
                    else
                    {
                        string errorInfo = resp.GetErrorInfo();
                        handleGenError(string.IsNullOrEmpty(errorInfo) ? LanguageManager.GetString("Cloud_TaskError") : errorInfo);
                    }
                }));
            });
        }

        /// <summary>
        /// On success, this removes the placeholder, shows and saves the image and adds it to the
        /// gallery. It then completes the progress and clears isGening before invoking genCallback,
        /// so the callback can start another run.
        /// </summary>
        private void doDownImage(string img_url, string file_path)
        {
            houseRenewAPI.downloadImg(img_url, file_path, (ResponseData resp2) =>
            {
                SysUtils.RunOnMain(new Action(() =>
                {
                    if (!resp2.IsError())
                    {
                        // The placeholder is removed only when it is the sole entry, so results
                        // already in the gallery stay.
                        if (wr_CloudService.windowRender.CloudGenImages.Count == 1
                            && wr_CloudService.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                        {
                            wr_CloudService.windowRender.CloudGenImages.Clear();
                        }

                        wr_CloudService.windowRender.SetPreviewImageFromPath(file_path);
                        wr_CloudService.windowRender.doSaveImage(false, null, false);
                        wr_CloudService.windowRender.CloudGenImages.Add(file_path);

                        wr_CloudService.incParentSimProgressVal();
                        wr_CloudService.windowRender.update_Btn_Run_Status(false, "");
                        wr_CloudService.isGening = false;
                        wr_CloudService.genCallback?.Invoke();
                    }
                    else
                    {
                        handleGenError(LanguageManager.GetString("Cloud_DownloadFailed"));
                    }
                }));
            });
        }

        /// <summary>
        /// Shared failure cleanup: it completes the progress, resets the button and clears
        /// isGening. genCallback is not invoked, and an empty message skips the dialog.
        /// </summary>
        private void handleGenError(string message)
        {
            wr_CloudService.incParentSimProgressVal();
            wr_CloudService.windowRender.update_Btn_Run_Status(false, "");
            wr_CloudService.isGening = false;
            if (!string.IsNullOrEmpty(message))
            {
                MessageBoxUtils.Error(message);
            }
        }

        /// <summary>
        /// Enables or disables both combos and recolours the Border that encloses each one to
        /// match.
        /// </summary>
        private void enableTypeStyle(bool isEnable)
        {
            foreach (ComboBox comboBox in new ComboBox[] { CB_RoomStyle, CB_RoomType })
            {
                comboBox.IsEnabled = isEnable;
                Border border = ElementController.FindParent<Border>(comboBox);
                if (border != null)
                {
                    border.BorderBrush = ThemeUtils.getSolidColorBrush(isEnable ? "SCB_3" : "SCB_11");
                }
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// Shows the copy cursor for file data and "none" otherwise. The file itself is taken in
        /// the DragEnter handler.
        /// </summary>
        private void G_UploadConstraintImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// When the combo has no selected item, the cast yields null and curEmptyRoomTypeItem
        /// becomes null, so the prompt falls back to the default title.
        /// </summary>
        private void CB_RoomType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EmptyRoomTypeItem item = (EmptyRoomTypeItem)((ComboBox)sender).SelectedItem;
            curEmptyRoomTypeItem = item;
        }

        /// <summary>
        /// Same as the room-type handler: a null selection makes the prompt fall back to the
        /// default style.
        /// </summary>
        private void CB_RoomStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EmptyRoomStyleItem item = (EmptyRoomStyleItem)((ComboBox)sender).SelectedItem;
            curEmptyRoomStyleItem = item;
        }

        /// <summary>
        /// The checked and unchecked handlers keep enablePrompt in step with the toggle and update
        /// the shared prompt input.
        /// </summary>
        private void TOB_EnablePrompt_Checked(object sender, RoutedEventArgs e)
        {
            enablePrompt = true;
            EnablePrompt(enablePrompt);
        }

        /// <summary>
        /// Enables the shared prompt box with a localized hint, or disables it with an empty hint.
        /// The negative-prompt box stays disabled in this mode either way.
        /// </summary>
        private void EnablePrompt(bool isEnable)
        {
            wr_CloudService?.enablePromotInput(isEnable, isEnable ? LanguageManager.GetString("Cloud_EnterDescription") : "", false);
            if (wr_CloudService?.windowRender?.TB_NegText != null)
            {
                wr_CloudService.windowRender.TB_NegText.IsEnabled = false;
            }
        }

        private void TOB_EnablePrompt_Unchecked(object sender, RoutedEventArgs e)
        {
            enablePrompt = false;
            EnablePrompt(enablePrompt);
        }

        /// <summary>
        /// Maps a combo name to its arrow image and returns null for any other name.
        /// </summary>
        private Image getCBArrowImageElement(string cbName)
        {
            Image image = null;
            if (cbName.Equals(CB_RoomType.Name))
            {
                image = Img_RoomTypeArrow;
            }
            else if (cbName.Equals(CB_RoomStyle.Name))
            {
                image = Img_RoomStyleArrow;
            }
            return image;
        }

        /// <summary>
        /// Flips the arrow to the "open" image while the list is shown. CB_DropDownClosed sets it
        /// back.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            string cb_name = ((ComboBox)sender).Name;
            Image imgElement = getCBArrowImageElement(cb_name);
            if (imgElement != null)
            {
                imgElement.Source = ModuleUtils.GetArrowImageDownUp(true);
            }
        }

        /// <summary>
        /// Gives the same copy-or-none cursor feedback for the reference image area.
        /// </summary>
        private void G_UploadRefImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            string cb_name = ((ComboBox)sender).Name;
            Image imgElement = getCBArrowImageElement(cb_name);
            if (imgElement != null)
            {
                imgElement.Source = ModuleUtils.GetArrowImageDownUp(false);
            }
        }

        /// <summary>
        /// With isShow false, the control returns to the empty upload state and forgets the path.
        /// With true, it shows the photo and sets it as the compare view's "before" image, but only
        /// if the file exists; otherwise nothing changes.
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_Constraint_Image.Visibility = Visibility.Visible;
                Img_UploadConstraintPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                if (B_UploadBadge != null)
                {
                    B_UploadBadge.Visibility = Visibility.Visible;
                }
                constraint_image = "";
                return;
            }

            if (File.Exists(constraint_image))
            {
                double width = Img_UploadConstraintPreview.ActualWidth;
                double height = Img_UploadConstraintPreview.ActualHeight;
                G_Select_Constraint_Image.Visibility = Visibility.Collapsed;
                Img_UploadConstraintPreview.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Visible;
                if (B_UploadBadge != null)
                {
                    B_UploadBadge.Visibility = Visibility.Collapsed;
                }
                Img_UploadConstraintPreview.Source = ImageUtils.getImageSource(constraint_image);
                wr_CloudService?.windowRender?.SetCompareBeforeImageFromPath(constraint_image);
            }
        }

        /// <summary>
        /// The sender's Tag selects the target. Only "Constraint" is handled, and a paste result
        /// that is null or not an existing file is ignored.
        /// </summary>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var border = (Border)sender;
            string paste_file = SysUtils.PasteImage();
            string flag = border.Tag.ToString();

            if (paste_file != null && File.Exists(paste_file) && flag.Equals("Constraint"))
            {
                constraint_image = paste_file;
                showUploadPreview(true);
            }
        }

        /// <summary>
        /// A right-click is marked handled so it goes no further, then it runs the same paste logic
        /// as a left-click.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        /// <summary>
        /// Clears the input photo and shows the upload prompt again.
        /// </summary>
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }
    }
}
