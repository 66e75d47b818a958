/*
 * Handles the user actions of the skills shell and the image inputs for the current skill. The
 * result buttons (copy, download, save, compare, fullscreen, stop) pass the hosted module to
 * SkillRouter and show a localized notice only when the router returns false. Images arrive from
 * upload, paste, drag-drop and Ctrl+V, and all of them end in AttachImages. That method filters
 * and dedupes the paths, then sends them to the style-transfer slots, the object-replace slots or
 * the flat AttachedImages list. It then reindexes, raises notifications and pushes the images into
 * the hosted module. For slot-based skills the slots are the source of truth and AttachedImages is
 * rebuilt from them. The same file also keeps the before/after comparison slider and the
 * narrow-layout flags in step with the control's size.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Services;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Modules
{
    public partial class SkillsShell : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Turns the pointer's horizontal position into a 0..1 split ratio; for example x = 150 on
        /// a 600-wide surface gives 0.25. A surface with zero size, such as one not yet laid out,
        /// is skipped so the division never runs on a zero width.
        /// </summary>
        private void UpdateMultiViewComparisonFromMouse(MouseEventArgs e)
        {
            if (G_MultiViewCompareSurface == null)
            {
                return;
            }

            double width = G_MultiViewCompareSurface.ActualWidth;
            double height = G_MultiViewCompareSurface.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            double mouseX = e.GetPosition(G_MultiViewCompareSurface).X;
            multiViewComparisonSliderRatio = Clamp(mouseX / width, 0d, 1d);
            UpdateMultiViewComparisonSlider();
        }

        /// <summary>
        /// Redraws the comparison. The surface gets rounded clipping, and the "after" image is
        /// clipped to the area right of the split, so the image underneath shows on the left. The
        /// slider handle is then moved so its centre sits on the split line.
        /// </summary>
        private void UpdateMultiViewComparisonSlider()
        {
            if (G_MultiViewCompareSurface == null ||
                Img_MultiViewCompareAfter == null ||
                TT_MultiViewCompareSlider == null)
            {
                return;
            }

            double width = G_MultiViewCompareSurface.ActualWidth;
            double height = G_MultiViewCompareSurface.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Rebuilt on every call because the surface size may have changed since the last one;
            // 8 is the corner radius on both axes.
            G_MultiViewCompareSurface.Clip = new RectangleGeometry(new Rect(0, 0, width, height), 8, 8);

            // The ratio is clamped again because the field can be set outside
            // UpdateMultiViewComparisonFromMouse. Example: width 600 and ratio 0.25 give splitX
            // 150 and visibleWidth 450, so the after image shows only from x 150 to 600.
            double splitX = width * Clamp(multiViewComparisonSliderRatio, 0d, 1d);
            double visibleWidth = Math.Max(0, width - splitX);
            Img_MultiViewCompareAfter.Clip = new RectangleGeometry(new Rect(splitX, 0, visibleWidth, height));

            // Falls back to 34 while the handle has not been measured yet (ActualWidth 0), so the
            // centring below still lands close to the split.
            double sliderWidth = G_MultiViewCompareSlider != null && G_MultiViewCompareSlider.ActualWidth > 0
                ? G_MultiViewCompareSlider.ActualWidth
                : 34;
            if (G_MultiViewCompareSlider != null)
            {
                G_MultiViewCompareSlider.Height = height;
            }

            // Example: splitX 150 with a 34-wide handle gives X 133, which places the handle's
            // middle on the split.
            TT_MultiViewCompareSlider.X = splitX - sliderWidth / 2;
            TT_MultiViewCompareSlider.Y = 0;
        }

        /// <summary>
        /// Bounds are inclusive; a NaN value fails both comparisons and is returned unchanged.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// A resize can switch narrow mode and change every size-dependent bound property, so all
        /// of them are re-raised. The slider and the hosted-content clip are then recomputed from
        /// the new actual sizes.
        /// </summary>
        private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateNarrowMode();
            OnPropertyChanged("MultiViewDefaultCompareSize");
            OnPropertyChanged("DefaultComparisonSurfaceHeight");
            OnPropertyChanged("DefaultComparisonContainerHeight");
            NotifyShellInputPreviewLayoutChanged();
            NotifyPopularSkillsLayoutChanged();
            UpdateMultiViewComparisonSlider();
            UpdateHostedContentClip();
        }

        /// <summary>
        /// Narrow mode means a measured width above 0 and below 760; an unmeasured width of 0
        /// counts as wide. Notifications are raised only on a transition. The rail refresh runs
        /// every time, and leaving narrow mode always closes the skill picker.
        /// </summary>
        private void UpdateNarrowMode()
        {
            if (Root == null || CD_SkillRail == null || B_LeftSkillRail == null)
            {
                return;
            }

            bool nextNarrowMode = Root.ActualWidth > 0 && Root.ActualWidth < 760;
            if (isNarrowMode != nextNarrowMode)
            {
                isNarrowMode = nextNarrowMode;
                OnPropertyChanged("NarrowSkillPickerVisibility");
                OnPropertyChanged("PromptCounterVisibility");
                OnPropertyChanged("RunButtonMinWidth");
                OnPropertyChanged("InteriorRedesignModeStripVisibility");
                OnPropertyChanged("MultiViewDefaultCompareSize");
                OnPropertyChanged("DefaultComparisonSurfaceHeight");
                OnPropertyChanged("DefaultComparisonContainerHeight");
            }

            UpdateSkillRailVisibility();
            if (!nextNarrowMode)
            {
                IsSkillPickerOpen = false;
            }
        }

        /// <summary>
        /// Collapses the rail column to zero width on every call, whatever the mode. It then
        /// refreshes the rail toggle icon, the content margin and the main window's sidebar icon so
        /// their bindings match.
        /// </summary>
        private void UpdateSkillRailVisibility()
        {
            if (CD_SkillRail != null)
            {
                CD_SkillRail.Width = new GridLength(0);
            }

            OnPropertyChanged("RailToggleIcon");
            OnPropertyChanged("ContentMargin");
            mainWindow?.RefreshSidebarToggleIcon();
        }

        /// <summary>
        /// Runs only when a skill is selected, no hosted run is in progress and validation passes.
        /// Composer state is copied into the hosted module before the router is asked to run it.
        /// </summary>
        private void B_Run_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentSkill == null)
            {
                return;
            }

            if (isHostedModuleRunning)
            {
                return;
            }

            if (!ValidateBeforeRun())
            {
                return;
            }

            ApplyComposerStateToHostedModule();
            // On success the skill is marked submitted and the view flips to its result face. If
            // the router declines, control falls through to the main window's legacy runner, which
            // is keyed by the skill's Action string; nothing runs when that navigator is absent.
            if (SkillRouter.RunHostedModule(HostedModule))
            {
                hasSubmittedCurrentSkill = true;
                NotifyPreviewStateChanged();
                SetContentFace(true);
                return;
            }

            if (mainWindow?.M_ExeNavs == null)
            {
                return;
            }

            mainWindow.M_ExeNavs.RunLegacyAction(CurrentSkill.Action);
        }

        private void B_Copy_Click(object sender, RoutedEventArgs e)
        {
            // A true result from the router means the module handled the copy; the notice is shown
            // only on false.
            if (SkillRouter.CopyHostedModule(HostedModule))
            {
                return;
            }
            MessageBoxUtils.UCInfo(L("Skills_CopyUnavailable", IsEnglish() ? "Copy is unavailable for this result" : "当前结果不支持复制"), this);
        }

        private void B_ObjectReplaceClearMask_Click(object sender, RoutedEventArgs e)
        {
            (HostedModule as MoreDetail)?.ClearObjectReplaceMask();
        }

        private void B_ObjectReplaceBrushMask_Click(object sender, RoutedEventArgs e)
        {
            // The next state is the inverse of the local flag. The flags change only if the hosted
            // module is a MoreDetail and accepts the tool change, so the buttons never show a
            // state the module refused. Turning this tool on clears the rectangle flag, so the two
            // stay mutually exclusive.
            bool nextState = !isObjectReplaceBrushActive;
            if (!(HostedModule is MoreDetail target) ||
                !target.SetObjectReplaceMaskTool("taosuo", nextState))
            {
                return;
            }

            SetObjectReplaceMaskSelection(nextState, false);
        }

        private void B_ObjectReplaceRectangleMask_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors the brush toggle with the other tool name; success clears the brush flag.
            bool nextState = !isObjectReplaceRectangleActive;
            if (!(HostedModule is MoreDetail target) ||
                !target.SetObjectReplaceMaskTool("kuangxuan", nextState))
            {
                return;
            }

            SetObjectReplaceMaskSelection(false, nextState);
        }

        /// <summary>
        /// Both properties are raised together so both toggle buttons update even when only one
        /// flag changed.
        /// </summary>
        private void SetObjectReplaceMaskSelection(bool brushActive, bool rectangleActive)
        {
            isObjectReplaceBrushActive = brushActive;
            isObjectReplaceRectangleActive = rectangleActive;
            OnPropertyChanged("IsObjectReplaceBrushActive");
            OnPropertyChanged("IsObjectReplaceRectangleActive");
        }

        /// <summary>
        /// Moves the last image result into the skill whose Action is "NanoBananaPro" as its only
        /// input. A missing or unsupported result path, or a missing skill, ends with a notice and
        /// changes nothing.
        /// </summary>
        private void B_ContinueEditing_Click(object sender, RoutedEventArgs e)
        {
            string targetPath = continueEditingResultPath;
            if (!IsSupportedImageFile(targetPath))
            {
                MessageBoxUtils.UCInfo(L("Skills_ContinueEditingUnavailable", IsEnglish() ? "No image result is available to continue editing" : "当前没有可继续编辑的图片结果"), this);
                return;
            }

            SkillDescriptor nanoBananaSkill = EnumerateAllSkillItems()
                .FirstOrDefault(item => string.Equals(item.Action, "NanoBananaPro", StringComparison.OrdinalIgnoreCase));
            if (nanoBananaSkill == null)
            {
                MessageBoxUtils.UCInfo(L("Skills_NanoBananaProUnavailable", IsEnglish() ? "Nano Banana Pro is unavailable" : "Nano Banana Pro 当前不可用"), this);
                return;
            }

            // Attachments are cleared before SelectSkill so the previous skill's images are not
            // carried over. They are cleared again after it, so only the result image remains
            // whatever the selection left behind.
            AttachedImages.Clear();
            ReindexAttachments();
            SelectSkill(nanoBananaSkill);
            AttachedImages.Clear();
            AddAttachmentItem(targetPath);
            ReindexAttachments();
            NotifyAttachmentStateChanged();
            ApplyAttachedImagesToHostedModule();
            // False selects the input face, so the user lands in the composer with the image
            // attached rather than on a result view.
            SetContentFace(false);
        }

        private void B_Download_Click(object sender, RoutedEventArgs e)
        {
            if (SkillRouter.DownloadHostedModule(HostedModule))
            {
                return;
            }
            MessageBoxUtils.UCInfo(L("Skills_DownloadUnavailable", IsEnglish() ? "Download is unavailable for this result" : "当前结果不支持下载"), this);
        }

        private void B_Save_Click(object sender, RoutedEventArgs e)
        {
            if (SkillRouter.SaveHostedModule(HostedModule))
            {
                return;
            }

            MessageBoxUtils.UCInfo(L("Skills_SaveUnavailable", IsEnglish() ? "No generated result is available to save" : "当前没有可保存的生成结果"), this);
        }

        private void B_Compare_Click(object sender, RoutedEventArgs e)
        {
            // On success the active flag is re-read from the router rather than flipped locally,
            // so it reflects the module's real state.
            if (SkillRouter.ToggleCompareHostedModule(HostedModule))
            {
                RefreshCompareActiveState();
                return;
            }
            MessageBoxUtils.UCInfo(L("Skills_CompareUnavailable", IsEnglish() ? "Compare view is unavailable for this result" : "当前结果不支持对比视图"), this);
        }

        private void RefreshCompareActiveState()
        {
            IsCompareActive = SkillRouter.IsCompareHostedModuleActive(HostedModule);
        }

        /// <summary>
        /// Marks the extra mouse-downs of a double click as handled during the preview pass, so
        /// rapid clicking does not reach the button as additional presses; single clicks pass
        /// through untouched.
        /// </summary>
        private void B_Fullscreen_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount > 1)
            {
                e.Handled = true;
            }
        }

        private void B_Fullscreen_Click(object sender, RoutedEventArgs e)
        {
            // Clicks that arrive within FullscreenToggleDebounce of the last accepted one are
            // swallowed. The timestamp is stored before the router call, so a failed attempt also
            // starts a new debounce window.
            DateTime now = DateTime.UtcNow;
            if (now - lastFullscreenToggleUtc < FullscreenToggleDebounce)
            {
                e.Handled = true;
                return;
            }

            lastFullscreenToggleUtc = now;
            // The target state is the inverse of the main window's fullscreen flag; with no main
            // window the comparison is true, so the request is to enter fullscreen. The event is
            // marked handled on every path.
            bool nextState = mainWindow?.isEnterFullScreen != true;
            if (SkillRouter.SetFullScreenHostedModule(HostedModule, nextState))
            {
                e.Handled = true;
                return;
            }
            MessageBoxUtils.UCInfo(L("Skills_FullscreenUnavailable", IsEnglish() ? "Fullscreen is unavailable for this result" : "当前结果不支持全屏"), this);
            e.Handled = true;
        }

        private void B_Stop_Click(object sender, RoutedEventArgs e)
        {
            if (SkillRouter.CancelHostedModule(HostedModule))
            {
                return;
            }
            MessageBoxUtils.UCInfo(L("Skills_StopUnavailable", IsEnglish() ? "No running task to stop" : "当前没有可停止的任务"), this);
        }

        private void Settings_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled first so the click never bubbles on, even when the skill has no parameter
            // drawer to open.
            e.Handled = true;
            if (CurrentSkill?.HasParameterDrawer != true)
            {
                return;
            }

            mainWindow?.OpenSkillParamDrawer(true);
        }

        private void B_Upload_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditSkillInputs)
            {
                return;
            }

            // The remove-background skill gets a wider filter that adds GIF, BMP and AVIF; every
            // other skill is limited to PNG, JPEG and WebP. The chosen file still goes through
            // AttachImages, which applies the skill's own checks.
            string filter = IsRemoveBackgroundSkill(CurrentSkill)
                ? "*.png,*.jpg,*.jpeg,*.gif,*.bmp,*.webp,*.avif|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.avif"
                : "*.png;*.jpg;*.jpeg;*.webp|*.png;*.jpg;*.jpeg;*.webp";
            ImageInputSourcePicker.Show(sender as FrameworkElement, (isSelected, filename) =>
            {
                if (isSelected)
                {
                    AttachImages(new[] { filename });
                }
            }, filter);
        }

        private void B_UseInteriorToolPromptTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (!SupportsInteriorToolPromptTemplate(CurrentSkill) || TB_SkillsPrompt == null)
            {
                return;
            }

            // White-model and collage are tested before the three Action names, so they take
            // priority. Any other supported skill gets the detailed-model template. The prompt
            // text is replaced entirely, then the caret is moved to the end and the box is
            // focused.
            string resourceKey;
            if (IsWhiteModelRenderSkill(CurrentSkill))
            {
                resourceKey = "Skills_WhiteModelPromptTemplate";
            }
            else if (IsCollageRenderSkill(CurrentSkill))
            {
                resourceKey = "Skills_CollagePromptTemplate";
            }
            else if (string.Equals(CurrentSkill?.Action, "ArchPlanDesign", StringComparison.OrdinalIgnoreCase))
            {
                resourceKey = "Skills_ArchitecturePromptTemplate";
            }
            else if (string.Equals(CurrentSkill?.Action, "ArchAerialRender", StringComparison.OrdinalIgnoreCase))
            {
                resourceKey = "Skills_AerialPromptTemplate";
            }
            else if (string.Equals(CurrentSkill?.Action, "ArchDetailRender", StringComparison.OrdinalIgnoreCase))
            {
                resourceKey = "Skills_ArchitectureDetailPromptTemplate";
            }
            else
            {
                resourceKey = "Skills_DetailedModelPromptTemplate";
            }

            TB_SkillsPrompt.Text = AIDesktopTools.Utils.LanguageManager.GetString(resourceKey);
            TB_SkillsPrompt.CaretIndex = TB_SkillsPrompt.Text.Length;
            TB_SkillsPrompt.Focus();
        }

        private void ComposerAddImageSlot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reuses the upload flow and marks the press handled so the parent of the slot does
            // not react to it as well.
            B_Upload_Click(sender, e);
            e.Handled = true;
        }

        private void StyleTransferSlot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The slot index comes from the clicked element's DataContext. Clicks on elements
            // without a slot item are left unhandled.
            if (sender is FrameworkElement element &&
                element.DataContext is SkillAttachmentSlotItem slot)
            {
                UploadStyleTransferSlotImage(element, slot.SlotIndex);
                e.Handled = true;
            }
        }

        private void UploadStyleTransferSlotImage(FrameworkElement anchor, int slotIndex)
        {
            if (!CanEditSkillInputs)
            {
                return;
            }

            ImageInputSourcePicker.Show(anchor, (isSelected, filename) =>
            {
                // CanEditSkillInputs is checked again when the callback runs, because inputs may
                // have been locked between opening the picker and choosing a file.
                if (isSelected && CanEditSkillInputs)
                {
                    SetStyleTransferSlotImage(slotIndex, filename);
                }
            }, "*.png;*.jpg;*.jpeg;*.webp|*.png;*.jpg;*.jpeg;*.webp");
        }

        private void ObjectReplaceSlot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element &&
                element.DataContext is SkillAttachmentSlotItem slot)
            {
                UploadObjectReplaceSlotImage(element, slot.SlotIndex);
                e.Handled = true;
            }
        }

        private void UploadObjectReplaceSlotImage(FrameworkElement anchor, int slotIndex)
        {
            if (!CanEditSkillInputs)
            {
                return;
            }

            ImageInputSourcePicker.Show(anchor, (isSelected, filename) =>
            {
                // Rechecked for the same reason as the style-transfer picker, and it uses the same
                // PNG/JPEG/WebP filter.
                if (isSelected && CanEditSkillInputs)
                {
                    SetObjectReplaceSlotImage(slotIndex, filename);
                }
            }, "*.png;*.jpg;*.jpeg;*.webp|*.png;*.jpg;*.jpeg;*.webp");
        }

        private void B_Paste_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditSkillInputs)
            {
                return;
            }

            // A clipboard result counts only if it names a file that exists; otherwise the user
            // gets a no-image notice.
            string filename = SysUtils.PasteImage();
            if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
            {
                AttachImages(new[] { filename });
                return;
            }

            MessageBoxUtils.UCInfo(L("Skills_NoClipboardImage", IsEnglish() ? "No image found in clipboard" : "剪贴板中没有可用图片"), this);
        }

        private void Root_DragEnter(object sender, DragEventArgs e)
        {
            // Copy is offered only while inputs are editable and the drag carries a supported
            // image. Otherwise None is set, so the drop is refused.
            e.Effects = CanEditSkillInputs && HasSupportedImageDrop(e)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void Root_Drop(object sender, DragEventArgs e)
        {
            if (!CanEditSkillInputs || !HasSupportedImageDrop(e))
            {
                return;
            }

            // HasSupportedImageDrop has already confirmed file-drop data. Unsupported files in a
            // mixed drop are filtered out before attaching.
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            AttachImages(files.Where(IsSupportedImageFile));
            e.Handled = true;
        }

        private void TB_SkillsPrompt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The cached length feeds both the counter text and whether the run button is enabled.
            promptTextLength = TB_SkillsPrompt?.Text?.Length ?? 0;
            OnPropertyChanged("PromptLengthText");
            OnPropertyChanged("CanRunCurrentSkill");
        }

        /// <summary>
        /// Intercepts Ctrl+V only in an editable TextBox, only while inputs are editable, and only
        /// for a skill that accepts images. Every other key press passes through unchanged.
        /// </summary>
        private void SkillsShell_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!CanEditSkillInputs ||
                e.Key != Key.V ||
                (Keyboard.Modifiers & ModifierKeys.Control) == 0 ||
                !(e.OriginalSource is TextBox textBox) ||
                textBox.IsReadOnly ||
                CurrentSkill == null ||
                CurrentSkill.MaxImages <= 0)
            {
                return;
            }

            // When the clipboard holds no usable image the key is not handled, so the TextBox
            // performs its normal text paste.
            if (!ImageInputSourcePicker.TryGetClipboardImage("*.png;*.jpg;*.jpeg;*.webp|*.png;*.jpg;*.jpeg;*.webp", out string filename))
            {
                return;
            }

            AttachImages(new[] { filename });
            e.Handled = true;
        }

        /// <summary>
        /// Shared entry point for upload, paste, drag-drop and Ctrl+V. A skill that takes no images
        /// gets a notice, a null sequence is ignored silently, and paths are filtered for the
        /// current skill and deduped case-insensitively. An error appears only when nothing valid
        /// remains.
        /// </summary>
        private void AttachImages(IEnumerable<string> imagePaths)
        {
            if (!CanEditSkillInputs)
            {
                return;
            }

            if (CurrentSkill != null && CurrentSkill.MaxImages <= 0)
            {
                MessageBoxUtils.UCInfo(L("Skills_ImageUploadNotNeeded", IsEnglish() ? "This skill does not use image upload" : "当前功能不需要上传图片"), this);
                return;
            }

            if (imagePaths == null)
            {
                return;
            }

            List<string> validPaths = imagePaths
                .Where(IsSupportedImageForCurrentSkill)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (validPaths.Count == 0)
            {
                MessageBoxUtils.UCError(L("Skills_UnsupportedImageFormat", IsEnglish() ? "Only JPG, PNG and WebP images are supported" : "仅支持 JPG、PNG 和 WebP 图片"), this);
                return;
            }

            // Captured before any attaching, because afterwards the scene slot may already be
            // filled. It is true only for an object-replace skill that has no scene yet.
            bool shouldActivateObjectReplaceBrush =
                IsObjectReplaceSkill(CurrentSkill) &&
                !HasObjectReplaceSceneImage();

            int maxImages = GetCurrentMaxImages();
            if (IsStyleTransferSkill(CurrentSkill))
            {
                AttachStyleTransferImages(validPaths);
            }
            else if (IsObjectReplaceSkill(CurrentSkill))
            {
                AttachObjectReplaceImages(validPaths);
            }
            else if (maxImages <= 1)
            {
                AttachedImages.Clear();
                AddAttachmentItem(validPaths[0]);
                if (validPaths.Count > 1)
                {
                    ShowImageLimitMessage(maxImages);
                }
            }
            else
            {
                // Multi-image skills skip paths already attached and stop at the limit. Example:
                // with max 4 and 3 already attached, dropping 2 new files adds the first and shows
                // the message for the second.
                foreach (string imagePath in validPaths)
                {
                    if (AttachedImages.Any(item => string.Equals(item.FilePath, imagePath, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    if (AttachedImages.Count >= maxImages)
                    {
                        ShowImageLimitMessage(maxImages);
                        break;
                    }

                    AddAttachmentItem(imagePath);
                }
            }

            // These steps run after every branch so indices, bindings and the hosted module all
            // reflect the final list. The object-replace brush turns on only if the scene was
            // actually applied.
            ReindexAttachments();
            NotifyAttachmentStateChanged();
            bool appliedObjectReplaceSceneToHostedModule = ApplyAttachedImagesToHostedModule();
            ActivateDefaultObjectReplaceBrushAfterSceneUpload(
                shouldActivateObjectReplaceBrush,
                appliedObjectReplaceSceneToHostedModule);
            ScheduleInteriorToolInputPresentationRefresh();
        }

        /// <summary>
        /// Each path goes into the first empty slot in collection order. When no empty slot
        /// remains, the limit message is shown and the remaining paths are dropped.
        /// </summary>
        private void AttachStyleTransferImages(IList<string> validPaths)
        {
            foreach (string imagePath in validPaths)
            {
                int nextSlotIndex = StyleTransferAttachmentSlots
                    .FirstOrDefault(slot => !slot.HasImage)?.SlotIndex ?? -1;
                if (nextSlotIndex < 0)
                {
                    ShowImageLimitMessage(GetCurrentMaxImages());
                    break;
                }

                SetStyleTransferSlotImageCore(nextSlotIndex, imagePath);
            }

            SyncAttachedImagesFromStyleTransferSlots();
        }

        /// <summary>
        /// Fills one chosen slot, replacing any image it already held. The format check here is the
        /// general image check rather than the skill-specific filter that AttachImages uses.
        /// </summary>
        private void SetStyleTransferSlotImage(int slotIndex, string imagePath)
        {
            if (!CanEditSkillInputs)
            {
                return;
            }

            if (!IsSupportedImageFile(imagePath))
            {
                MessageBoxUtils.UCError(L("Skills_UnsupportedImageFormat", IsEnglish() ? "Only JPG, PNG and WebP images are supported" : "仅支持 JPG、PNG 和 WebP 图片"), this);
                return;
            }

            SetStyleTransferSlotImageCore(slotIndex, imagePath);
            SyncAttachedImagesFromStyleTransferSlots();
            NotifyAttachmentStateChanged();
            ApplyAttachedImagesToHostedModule();
        }

        /// <summary>
        /// An unknown slot index is ignored; only the path is set here, and syncing is left to the
        /// caller.
        /// </summary>
        private void SetStyleTransferSlotImageCore(int slotIndex, string imagePath)
        {
            SkillAttachmentSlotItem slot = StyleTransferAttachmentSlots
                .FirstOrDefault(item => item.SlotIndex == slotIndex);
            if (slot == null)
            {
                return;
            }

            slot.FilePath = imagePath;
        }

        /// <summary>
        /// Does nothing for an unknown or already empty slot; otherwise it empties the slot and
        /// resyncs so the hosted module loses that image.
        /// </summary>
        private void ClearStyleTransferSlot(int slotIndex)
        {
            SkillAttachmentSlotItem slot = StyleTransferAttachmentSlots
                .FirstOrDefault(item => item.SlotIndex == slotIndex);
            if (slot == null || !slot.HasImage)
            {
                return;
            }

            slot.FilePath = "";
            SyncAttachedImagesFromStyleTransferSlots();
            NotifyAttachmentStateChanged();
            ApplyAttachedImagesToHostedModule();
        }

        /// <summary>
        /// Rebuilds AttachedImages in SlotIndex order and stops at the first empty slot or missing
        /// file. Example: with slots 0 and 2 filled and slot 1 empty, only slot 0's image is
        /// attached.
        /// </summary>
        private void SyncAttachedImagesFromStyleTransferSlots()
        {
            AttachedImages.Clear();
            foreach (SkillAttachmentSlotItem slot in StyleTransferAttachmentSlots.OrderBy(item => item.SlotIndex))
            {
                if (!slot.HasImage)
                {
                    break;
                }

                if (!File.Exists(slot.FilePath))
                {
                    break;
                }

                AddAttachmentItem(slot.FilePath);
            }

            ReindexAttachments();
        }

        /// <summary>
        /// Works in the opposite direction: slot i takes attachment i, or is cleared when there is
        /// none. Attachments beyond the slot count are ignored, and the method does nothing for
        /// skills other than style transfer.
        /// </summary>
        private void SyncStyleTransferSlotsFromAttachedImages()
        {
            if (!IsStyleTransferSkill(CurrentSkill))
            {
                return;
            }

            for (int i = 0; i < StyleTransferAttachmentSlots.Count; i++)
            {
                SkillAttachmentItem item = i < AttachedImages.Count ? AttachedImages[i] : null;
                StyleTransferAttachmentSlots[i].FilePath = item?.FilePath ?? "";
                StyleTransferAttachmentSlots[i].PreviewImage = item?.PreviewImage;
            }
        }

        /// <summary>
        /// Same first-empty-slot filling as style transfer, applied to the object-replace slots.
        /// </summary>
        private void AttachObjectReplaceImages(IList<string> validPaths)
        {
            foreach (string imagePath in validPaths)
            {
                int nextSlotIndex = ObjectReplaceAttachmentSlots
                    .FirstOrDefault(slot => !slot.HasImage)?.SlotIndex ?? -1;
                if (nextSlotIndex < 0)
                {
                    ShowImageLimitMessage(GetCurrentMaxImages());
                    break;
                }

                SetObjectReplaceSlotImageCore(nextSlotIndex, imagePath);
            }

            SyncAttachedImagesFromObjectReplaceSlots();
        }

        private void SetObjectReplaceSlotImage(int slotIndex, string imagePath)
        {
            if (!CanEditSkillInputs)
            {
                return;
            }

            if (!IsSupportedImageFile(imagePath))
            {
                MessageBoxUtils.UCError(L("Skills_UnsupportedImageFormat", IsEnglish() ? "Only JPG, PNG and WebP images are supported" : "仅支持 JPG、PNG 和 WebP 图片"), this);
                return;
            }

            // The default brush is requested only when this fills slot 0, the scene slot, while no
            // scene exists yet. Replacing an existing scene leaves the mask tools alone.
            bool shouldActivateObjectReplaceBrush =
                slotIndex == 0 &&
                !HasObjectReplaceSceneImage();

            SetObjectReplaceSlotImageCore(slotIndex, imagePath);
            SyncAttachedImagesFromObjectReplaceSlots();
            NotifyAttachmentStateChanged();
            bool appliedObjectReplaceSceneToHostedModule = ApplyAttachedImagesToHostedModule();
            ActivateDefaultObjectReplaceBrushAfterSceneUpload(
                shouldActivateObjectReplaceBrush,
                appliedObjectReplaceSceneToHostedModule);
        }

        private void SetObjectReplaceSlotImageCore(int slotIndex, string imagePath)
        {
            SkillAttachmentSlotItem slot = ObjectReplaceAttachmentSlots
                .FirstOrDefault(item => item.SlotIndex == slotIndex);
            if (slot == null)
            {
                return;
            }

            // Marks the object-replace input session as started. The preview load runs in the
            // background and its task is discarded, so the caller does not wait for decoding.
            hasStartedObjectReplaceInputSession = true;
            slot.FilePath = imagePath;
            _ = LoadObjectReplaceSlotPreviewAsync(slot, imagePath);
        }

        private async Task LoadObjectReplaceSlotPreviewAsync(SkillAttachmentSlotItem slot, string imagePath)
        {
            try
            {
                // Decoding runs on the thread pool, and the result is applied on the dispatcher
                // only if the slot still holds the same path. A slow load for an earlier pick
                // therefore cannot overwrite the preview of a newer one. Failures are only traced,
                // and the slot keeps its previous preview.
                System.Windows.Media.Imaging.BitmapImage preview = await Task.Run(() =>
                    ImageUtils.getImageSource(imagePath)).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (string.Equals(slot.FilePath, imagePath, StringComparison.OrdinalIgnoreCase))
                    {
                        slot.PreviewImage = preview;
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Skills object-replace preview load failed: " + imagePath + "; " + ex.Message);
            }
        }

        /// <summary>
        /// Clearing slot 0, the scene, also resets both mask-tool flags locally; the hosted module
        /// is not told about a tool change here.
        /// </summary>
        private void ClearObjectReplaceSlot(int slotIndex)
        {
            SkillAttachmentSlotItem slot = ObjectReplaceAttachmentSlots
                .FirstOrDefault(item => item.SlotIndex == slotIndex);
            if (slot == null || !slot.HasImage)
            {
                return;
            }

            slot.FilePath = "";
            SyncAttachedImagesFromObjectReplaceSlots();
            NotifyAttachmentStateChanged();
            ApplyAttachedImagesToHostedModule();
            if (slotIndex == 0)
            {
                SetObjectReplaceMaskSelection(false, false);
            }
        }

        /// <summary>
        /// The scene is the slot with SlotIndex 0. It counts only when its path has a supported
        /// image extension and the file exists.
        /// </summary>
        private bool HasObjectReplaceSceneImage()
        {
            SkillAttachmentSlotItem sceneSlot = ObjectReplaceAttachmentSlots
                .FirstOrDefault(item => item.SlotIndex == 0);
            return sceneSlot != null &&
                   IsSupportedImageFile(sceneSlot.FilePath) &&
                   File.Exists(sceneSlot.FilePath);
        }

        /// <summary>
        /// Acts only when activation was requested, the hosted module accepted the scene and the
        /// scene is still present. It then enables the same tool as the brush button and updates
        /// the flags only if the module accepts.
        /// </summary>
        private void ActivateDefaultObjectReplaceBrushAfterSceneUpload(bool shouldActivate, bool appliedToHostedModule)
        {
            if (!shouldActivate ||
                !appliedToHostedModule ||
                !HasObjectReplaceSceneImage())
            {
                return;
            }

            if (HostedModule is MoreDetail target &&
                target.SetObjectReplaceMaskTool("taosuo", true))
            {
                SetObjectReplaceMaskSelection(true, false);
            }
        }
    }
}
