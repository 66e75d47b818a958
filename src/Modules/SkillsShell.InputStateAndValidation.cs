/*
 * Manages the current skill's attached input images, decides which input, preview, empty-state and
 * result panels show, checks whether a run may start, and pushes skill settings into the hosted
 * module. User actions such as removing, picking or clearing images change AttachedImages and then
 * run a fixed follow-up: renumber, optionally rebuild the style-transfer and object-replace slots,
 * raise notifications, and apply the images to the hosted module.
 * SyncAttachedImagesFromHostedModule runs the other way, rebuilding the list from the module's
 * paths without pushing them back. The visibility and validation checks read CurrentSkill,
 * HostedModule and isOutputFace, and count only attached files that still exist on disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Input;
using System.Collections;
using AIDesktopTools.DataItems;
using AIDesktopTools.Services;
using AIDesktopTools.Elements;
using AIDesktopTools.Utils;
using Microsoft.Win32;

namespace AIDesktopTools.Modules
{
    public partial class SkillsShell : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through OnPropertyChanged, for example for PromptLengthText, CanRunCurrentSkill
        /// and IsRunButtonEnabled.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sets the input preview to the first attached image whose file still exists. For any
        /// skill other than local screen render it is set to null, so an image from a previous
        /// skill does not stay on screen.
        /// </summary>
        private void RefreshLocalScreenRenderInputImage()
        {
            if (!IsLocalScreenRenderSkill(CurrentSkill))
            {
                LocalScreenRenderInputImage = null;
                return;
            }

            // Entries with an empty or missing file are skipped, so if the first file was deleted
            // the second attachment becomes the preview.
            SkillAttachmentItem attachment = AttachedImages.FirstOrDefault(item =>
                !string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath));
            LocalScreenRenderInputImage = attachment?.PreviewImage;
        }

        /// <summary>
        /// Returns paths in attachment order, dropping empty or missing files. The visibility and
        /// validation checks count this list rather than AttachedImages.Count, so stale entries
        /// never count toward a minimum.
        /// </summary>
        private List<string> GetExistingAttachedImagePaths()
        {
            return AttachedImages
                .Select(item => item.FilePath)
                .Where(path => !string.IsNullOrEmpty(path) && File.Exists(path))
                .ToList();
        }

        /// <summary>
        /// Example: with a minimum of 2 and three attachments, one of them with a missing file, 2
        /// &gt;= 2 gives true.
        /// </summary>
        private bool HasRequiredAttachedImages()
        {
            if (CurrentSkill == null)
            {
                return false;
            }

            return GetExistingAttachedImagePaths().Count >= GetCurrentMinImages();
        }

        /// <summary>
        /// Space for result actions is kept whenever the skill produces output and either renders
        /// locally or has a hosted module. OutputKind None never reserves it.
        /// </summary>
        private bool ShouldReserveResultActions()
        {
            if (CurrentSkill == null || CurrentSkill.OutputKind == SkillOutputKind.None)
            {
                return false;
            }

            if (IsLocalScreenRenderSkill(CurrentSkill))
            {
                return true;
            }

            return HostedModule != null;
        }

        /// <summary>
        /// Unlike the reserve check, this depends on an actual result: the local render result
        /// image, or otherwise the visibility of the hosted content.
        /// </summary>
        private bool ShouldShowResultActions()
        {

            if (IsLocalScreenRenderSkill(CurrentSkill))
            {
                return LocalScreenRenderResultImage != null;
            }

            return HostedContentVisibility == Visibility.Visible;
        }

        /// <summary>
        /// The shell's own input preview appears only on the input face, with a hosted module and
        /// at least one existing image.
        /// </summary>
        private bool ShouldShowShellInputPreview()
        {
            return IsShellManagedInputPreviewSkill(CurrentSkill) &&
                HostedModule != null &&
                !isOutputFace &&
                GetExistingAttachedImagePaths().Count > 0;
        }

        private bool ShouldShowMultiViewInteractiveInput()
        {
            return ShouldShowMultiViewInteractiveInput(
                CurrentSkill,
                HostedModule != null,
                isOutputFace,
                GetExistingAttachedImagePaths().Count);
        }

        /// <summary>
        /// Takes all state as arguments, so the decision can be evaluated without an instance. The
        /// instance overload above passes in the current values.
        /// </summary>
        internal static bool ShouldShowMultiViewInteractiveInput(
            SkillDescriptor skill,
            bool hasHostedModule,
            bool showOutput,
            int existingImageCount)
        {
            return IsMultiViewGeneratorSkill(skill) &&
                hasHostedModule &&
                !showOutput &&
                existingImageCount > 0;
        }

        /// <summary>
        /// Returns early until the camera control exists. The thumbnail is the first existing
        /// attached image for the multi-view skill; any other skill gets null, which clears it.
        /// </summary>
        private void RefreshMultiViewInteractiveInput()
        {
            if (SkillsMultiViewCameraControl == null)
            {
                return;
            }

            string imagePath = IsMultiViewGeneratorSkill(CurrentSkill)
                ? GetExistingAttachedImagePaths().FirstOrDefault()
                : null;

            SkillsMultiViewCameraControl.SetThumbnail(
                string.IsNullOrEmpty(imagePath) ? null : ImageUtils.getImageSource(imagePath));
        }

        /// <summary>
        /// Forwards both angles and zoom only when a MoreDetail is hosted and the multi-view skill
        /// is active; otherwise the change goes nowhere.
        /// </summary>
        private void SkillsMultiViewCameraControl_AngleChanged()
        {
            if (HostedModule is MoreDetail moreDetail && IsMultiViewGeneratorSkill(CurrentSkill))
            {
                moreDetail.ApplyMultiViewCameraView(
                    SkillsMultiViewCameraControl.HorizontalAngle,
                    SkillsMultiViewCameraControl.VerticalAngle,
                    SkillsMultiViewCameraControl.Zoom);
            }
        }

        /// <summary>
        /// Presets pass the horizontal angle first and the vertical angle second. Left presets are
        /// mirrors of the right ones around 0, for example left 45 = 315 = 360 - 45. The top preset
        /// keeps horizontal at 0 and tilts vertical to 60.
        /// </summary>
        private void MultiViewPresetLeft90_Click(object sender, RoutedEventArgs e)
        {
            SkillsMultiViewCameraControl.SetAngles(270, 0);
        }

        private void MultiViewPresetLeft45_Click(object sender, RoutedEventArgs e)
        {
            SkillsMultiViewCameraControl.SetAngles(315, 0);
        }

        private void MultiViewPresetTop_Click(object sender, RoutedEventArgs e)
        {
            SkillsMultiViewCameraControl.SetAngles(0, 60);
        }

        private void MultiViewPresetRight45_Click(object sender, RoutedEventArgs e)
        {
            SkillsMultiViewCameraControl.SetAngles(45, 0);
        }

        private void MultiViewPresetRight90_Click(object sender, RoutedEventArgs e)
        {
            SkillsMultiViewCameraControl.SetAngles(90, 0);
        }

        /// <summary>
        /// The skills whose input preview the shell draws itself; ShouldShowShellInputPreview
        /// relies on this list.
        /// </summary>
        private static bool IsShellManagedInputPreviewSkill(SkillDescriptor skill)
        {
            return IsNanoBananaProSkill(skill) ||
                IsNanoBananaSkill(skill) ||
                IsGptImage2Skill(skill) ||
                IsObject6ViewSkill(skill) ||
                IsImage4KUpscalerSkill(skill) ||
                IsRemoveBackgroundSkill(skill) ||
                IsRoomFurnitureRemoveSkill(skill) ||
                IsRemoveWatermarkSkill(skill) ||
                IsStyleTransferSkill(skill) ||
                IsImg2VideoSkill(skill) ||
                IsImageToPromptSkill(skill) ||
                IsFurnitureListSkill(skill) ||
                IsLayoutGenerationSkill(skill);
        }

        /// <summary>
        /// The action name is compared without regard to case; a null skill gives false.
        /// </summary>
        private static bool IsLayoutGenerationSkill(SkillDescriptor skill)
        {
            return skill != null && string.Equals(
                skill.Action,
                "LayoutGeneration",
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLayoutRenderSkill(SkillDescriptor skill)
        {
            return skill != null && string.Equals(
                skill.Action,
                "LayoutRender",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any of these three actions counts as interior redesign. That skill group gets the
        /// primary/reference slot handling, the requirements text and the selected redesign mode.
        /// </summary>
        private static bool IsInteriorRedesignSkill(SkillDescriptor skill)
        {
            return skill != null && (
                string.Equals(skill.Action, "MaoPiAutoRender", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skill.Action, "EmptyRoomNSoftDesign", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skill.Action, "MaoPi", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// LayoutGeneration is matched here directly, and layout render and architecture render
        /// skills are included as well.
        /// </summary>
        private static bool IsInteriorToolComparisonSkill(SkillDescriptor skill)
        {
            return skill != null && (
                string.Equals(skill.Action, "TiKuai", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skill.Action, "3Ddetailedrender", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skill.Action, "SuRender", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skill.Action, "LayoutGeneration", StringComparison.OrdinalIgnoreCase) ||
                IsLayoutRenderSkill(skill) ||
                IsArchitectureRenderSkill(skill));
        }

        /// <summary>
        /// True for any skill in either interior group.
        /// </summary>
        private static bool IsLandscapeComparisonExampleSkill(SkillDescriptor skill)
        {
            return IsInteriorRedesignSkill(skill) || IsInteriorToolComparisonSkill(skill);
        }

        /// <summary>
        /// The image strip appears whenever the skill accepts at least one image.
        /// </summary>
        private bool ShouldShowComposerImageStrip()
        {
            return CurrentSkill != null && CurrentSkill.MaxImages > 0;
        }

        /// <summary>
        /// Puts maxImages into the {0} placeholder of the localized text.
        /// </summary>
        private void ShowImageLimitMessage(int maxImages)
        {
            MessageBoxUtils.UCInfo(
                string.Format(LanguageManager.GetString("Edit_MaxImagesReached"), maxImages),
                this);
        }

        /// <summary>
        /// The button's DataContext is the attachment it removes.
        /// </summary>
        private void B_RemoveAttachment_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement button &&
                button.DataContext is SkillAttachmentItem attachment)
            {
                // For interior redesign the primary image is index 0 and the reference is index 1.
                // Removing the primary therefore clears both, so the reference does not move up
                // into the primary position.
                if (IsInteriorRedesignSkill(CurrentSkill) &&
                    ReferenceEquals(attachment, AttachedImages.FirstOrDefault()))
                {
                    AttachedImages.Clear();
                }
                else
                {
                    AttachedImages.Remove(attachment);
                }
                // This is the standard follow-up after a change: renumber, rebuild both slot views
                // from the list, raise state notifications, then push the list to the hosted
                // module.
                ReindexAttachments();
                SyncStyleTransferSlotsFromAttachedImages();
                SyncObjectReplaceSlotsFromAttachedImages();
                NotifyAttachmentStateChanged();
                ApplyAttachedImagesToHostedModule();
            }
        }

        private void InteriorPrimarySlot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectInteriorAttachment(sender as FrameworkElement, slotIndex: 0);
            e.Handled = true;
        }

        /// <summary>
        /// The reference slot needs a primary image first. With none, it shows an English or
        /// localized fallback message and stops here.
        /// </summary>
        private void InteriorReferenceSlot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (AttachedImages.Count == 0)
            {
                MessageBoxUtils.UCInfo(IsEnglish() ? "Please upload the space image first" : "请先上传空间图片", this);
                e.Handled = true;
                return;
            }

            SelectInteriorAttachment(sender as FrameworkElement, slotIndex: 1);
            e.Handled = true;
        }

        /// <summary>
        /// CanEditSkillInputs is checked both before opening the picker and again in its callback,
        /// because the state can change while the picker is open.
        /// </summary>
        private void SelectInteriorAttachment(FrameworkElement anchor, int slotIndex)
        {
            if (!CanEditSkillInputs)
            {
                return;
            }

            ImageInputSourcePicker.Show(anchor, (isOk, imagePath) =>
            {
                if (!CanEditSkillInputs || !isOk || !IsSupportedImageFile(imagePath))
                {
                    return;
                }

                // Captured before any clearing, so the old reference path survives replacing the
                // primary.
                List<string> existingPaths = GetExistingAttachedImagePaths();
                if (slotIndex == 0)
                {
                    // Replacing the primary keeps the old reference if its file still exists.
                    // Example: [A,B] with C picked gives [C,B]; [A] with C picked gives [C].
                    string previousReferencePath = existingPaths.Count > 1 ? existingPaths[1] : null;
                    AttachedImages.Clear();
                    AddAttachmentItem(imagePath);
                    if (!string.IsNullOrEmpty(previousReferencePath) && File.Exists(previousReferencePath))
                    {
                        AddAttachmentItem(previousReferencePath);
                    }
                }
                else
                {
                    // Replacing the reference trims the list to its first item and then appends.
                    // Example: [A,B] with C picked gives [A,C].
                    while (AttachedImages.Count > 1)
                    {
                        AttachedImages.RemoveAt(AttachedImages.Count - 1);
                    }
                    AddAttachmentItem(imagePath);
                }

                ReindexAttachments();
                NotifyAttachmentStateChanged();
                ApplyAttachedImagesToHostedModule();
            }, "*.jpg;*.png;*.jpeg;*.webp|*.jpg;*.png;*.jpeg;*.webp");
        }

        /// <summary>
        /// Clears the reference too, matching how removing the primary works in
        /// B_RemoveAttachment_Click.
        /// </summary>
        private void B_RemoveInteriorPrimary_Click(object sender, RoutedEventArgs e)
        {
            AttachedImages.Clear();
            ReindexAttachments();
            NotifyAttachmentStateChanged();
            ApplyAttachedImagesToHostedModule();
            e.Handled = true;
        }

        /// <summary>
        /// Removes index 1 only if it exists. The notifications and the push still run when nothing
        /// was removed.
        /// </summary>
        private void B_RemoveInteriorReference_Click(object sender, RoutedEventArgs e)
        {
            if (AttachedImages.Count > 1)
            {
                AttachedImages.RemoveAt(1);
            }
            ReindexAttachments();
            NotifyAttachmentStateChanged();
            ApplyAttachedImagesToHostedModule();
            e.Handled = true;
        }

        /// <summary>
        /// Copies the requirements text into the main prompt box, so prompt validation and the
        /// length counter see it. The counter is refreshed by hand through promptTextLength and
        /// PromptLengthText.
        /// </summary>
        private void TB_InteriorRequirements_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TB_SkillsPrompt != null)
            {
                if (sender is TextBox textBox)
                {
                    TB_SkillsPrompt.Text = textBox.Text ?? "";
                    promptTextLength = TB_SkillsPrompt.Text.Length;
                    OnPropertyChanged(nameof(PromptLengthText));
                }
            }
        }

        /// <summary>
        /// Handled is set only when the sender is bound to a slot item.
        /// </summary>
        private void B_RemoveStyleTransferSlot_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement button &&
                button.DataContext is SkillAttachmentSlotItem slot)
            {
                ClearStyleTransferSlot(slot.SlotIndex);
                e.Handled = true;
            }
        }

        private void B_RemoveObjectReplaceSlot_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement button &&
                button.DataContext is SkillAttachmentSlotItem slot)
            {
                ClearObjectReplaceSlot(slot.SlotIndex);
                e.Handled = true;
            }
        }

        private void B_ClearLocalScreenRenderInput_Click(object sender, RoutedEventArgs e)
        {
            ClearAttachedImagesForCurrentSkill();
            e.Handled = true;
        }

        /// <summary>
        /// Does nothing on an empty list, which avoids repeated notifications and a needless push
        /// to the hosted module.
        /// </summary>
        private void ClearAttachedImagesForCurrentSkill()
        {
            if (AttachedImages.Count == 0)
            {
                return;
            }

            AttachedImages.Clear();
            ReindexAttachments();
            SyncStyleTransferSlotsFromAttachedImages();
            SyncObjectReplaceSlotsFromAttachedImages();
            NotifyAttachmentStateChanged();
            ApplyAttachedImagesToHostedModule();
        }

        /// <summary>
        /// Rebuilds the list from the module's paths. It keeps supported files, drops duplicates
        /// ignoring case (the first one wins) and caps the list at the current maximum. Example:
        /// max 2 with [a.png, A.PNG, b.jpg, c.png], all supported, gives [a.png, b.jpg]. Null input
        /// clears the attachments. Nothing is pushed back, since the module is the source.
        /// </summary>
        private void SyncAttachedImagesFromHostedModule(IEnumerable<string> imagePaths)
        {
            List<string> normalizedPaths = imagePaths?
                .Where(IsSupportedImageFile)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(GetCurrentMaxImages())
                .ToList();

            if (normalizedPaths == null)
            {
                normalizedPaths = new List<string>();
            }

            AttachedImages.Clear();
            foreach (string imagePath in normalizedPaths)
            {
                AddAttachmentItem(imagePath);
            }

            ReindexAttachments();
            SyncStyleTransferSlotsFromAttachedImages();
            SyncObjectReplaceSlotsFromAttachedImages();
            NotifyAttachmentStateChanged();
        }

        /// <summary>
        /// Returns true when the core check passes. Otherwise it explains the first reason the user
        /// can fix, missing images before a missing prompt. Other reasons, such as no skill or a
        /// hosted module already running, return false with no message.
        /// </summary>
        private bool ValidateBeforeRun()
        {
            if (CanRunCurrentSkillCore())
            {
                return true;
            }

            if (CurrentSkill != null && RequiresImageBeforePreview(CurrentSkill.InputMode) && !HasRequiredAttachedImages())
            {
                // Uses the singular message when the minimum is 1 or less, including 0; otherwise
                // the count is put into the format string.
                int minImages = GetCurrentMinImages();
                MessageBoxUtils.UCInfo(
                    minImages <= 1
                        ? L("Skills_PleaseUploadImage", IsEnglish() ? "Please upload an image first" : "请先上传图片")
                        : string.Format(
                            L("Skills_PleaseUploadImagesFormat", IsEnglish() ? "Please upload {0} images first" : "请先上传 {0} 张图片"),
                            minImages),
                    this);
                return false;
            }

            if (CurrentSkill?.PromptRequired ?? false)
            {
                if (string.IsNullOrWhiteSpace(TB_SkillsPrompt?.Text))
                {
                    MessageBoxUtils.UCInfo(IsEnglish() ? "Please enter a prompt first" : "请先输入提示词", this);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks in order: a skill is present, the hosted module is not running, a hosted
        /// MoreDetail is not busy, enough images exist, and a required prompt is present. A missing
        /// text box or a whitespace-only prompt counts as empty.
        /// </summary>
        private bool CanRunCurrentSkillCore()
        {
            if (CurrentSkill == null)
            {
                return false;
            }

            if (isHostedModuleRunning)
            {
                return false;
            }

            if (HostedModule is MoreDetail hostedRender && hostedRender.isAPIWorking)
            {
                return false;
            }

            if (RequiresImageBeforePreview(CurrentSkill.InputMode) && !HasRequiredAttachedImages())
            {
                return false;
            }

            if (CurrentSkill.PromptRequired)
            {
                if (string.IsNullOrWhiteSpace(TB_SkillsPrompt?.Text))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// No skill never shows the empty state. Local render shows it until there is an input or a
        /// result. A started object-replace input session suppresses it. Skills that need no image
        /// show it only for PromptFirst before the first submit. All other skills show it while no
        /// attached file exists.
        /// </summary>
        private bool ShouldShowEmptyState()
        {

            if (CurrentSkill == null)
            {
                return false;
            }

            if (IsLocalScreenRenderSkill(CurrentSkill))
            {
                return LocalScreenRenderResultImage == null && LocalScreenRenderInputImage == null;
            }

            if (IsObjectReplaceSkill(CurrentSkill) &&
                HostedModule != null &&
                !isOutputFace &&
                hasStartedObjectReplaceInputSession)
            {
                return false;
            }

            if (!RequiresImageBeforePreview(CurrentSkill.InputMode))
            {
                return CurrentSkill.InputMode == SkillInputMode.PromptFirst && !hasSubmittedCurrentSkill;
            }

            return GetExistingAttachedImagePaths().Count == 0;
        }

        /// <summary>
        /// Exactly these four input modes need an image before anything is shown; PromptFirst and
        /// any other mode do not.
        /// </summary>
        private static bool RequiresImageBeforePreview(SkillInputMode inputMode)
        {
            return inputMode == SkillInputMode.UploadFirst ||
                inputMode == SkillInputMode.ImagePlusPrompt ||
                inputMode == SkillInputMode.MultiImage ||
                inputMode == SkillInputMode.ReferencePair;
        }

        /// <summary>
        /// Needs both mainWindow and a hosted module. Only these three module types receive doInit;
        /// other types are left alone.
        /// </summary>
        private void InitHostedModule()
        {
            if (mainWindow == null || HostedModule == null)
            {
                return;
            }

            switch (HostedModule)
            {
                case WindowRender windowRender:
                    windowRender.doInit(mainWindow);
                    break;
                case MoreDetail moreDetail:
                    moreDetail.doInit(mainWindow);
                    break;
                case Img2Desc imageToPrompt:
                    imageToPrompt.doInit(mainWindow);
                    break;
            }
        }

        /// <summary>
        /// Turning hosting off for WindowRender also resets UseHostedLegacyChrome; turning it on
        /// leaves that flag as it is. MoreDetail only gets the hosted flag.
        /// </summary>
        private static void SetHostedMode(UserControl module, bool isHosted)
        {
            switch (module)
            {
                case WindowRender windowRender:
                    windowRender.IsHostedInSkills = isHosted;
                    if (!isHosted)
                    {
                        windowRender.UseHostedLegacyChrome = false;
                    }
                    break;
                case MoreDetail moreDetail:
                    moreDetail.IsHostedInSkills = isHosted;
                    break;
            }
        }

        private void ConfigureCurrentSkillInHost()
        {
            if (mainWindow == null || CurrentSkill == null)
            {
                return;
            }

            // For interior redesign with a mode selected, the host is configured with the mode's
            // Action instead of the skill's own action.
            string actionForConfig = IsInteriorRedesignSkill(CurrentSkill) && selectedInteriorRedesignMode != null
                ? selectedInteriorRedesignMode.Action
                : CurrentSkill.Action;
            SkillRouter.ConfigureInHost(mainWindow, actionForConfig);
            // After routing, collage and layout render skills get the main prompt, while interior
            // redesign gets the requirements text instead.
            if (IsCollageRenderSkill(CurrentSkill) || IsLayoutRenderSkill(CurrentSkill))
            {
                ApplyPromptToHostedModule(TB_SkillsPrompt?.Text ?? "");
            }
            if (IsInteriorRedesignSkill(CurrentSkill))
            {
                ApplyPromptToHostedModule(TB_InteriorRequirements?.Text ?? "");
            }
            // Every composer parameter group is pushed after routing, and the attached images
            // last.
            ApplyRenderEngineComposerParamsToHostedModule();
            ApplyCollageRenderTypeComposerParamsToHostedModule();
            ApplyNanoBananaComposerParamsToHostedModule();
            ApplyGptImage2ComposerParamsToHostedModule();
            ApplyStyleTransferComposerParamsToHostedModule();
            ApplyImg2VideoComposerParamsToHostedModule();
            ApplyObjectReplaceComposerParamsToHostedModule();
            ApplyLayoutComposerParamsToHostedModule();
            ApplyInteriorRedesignParametersToHostedModule();
            ApplyAttachedImagesToHostedModule();
        }

        /// <summary>
        /// A result equal to the key itself is treated as a missing translation and replaced by the
        /// fallback. Example: GetString("Skills_PleaseUploadImage") returning
        /// "Skills_PleaseUploadImage" yields the fallback text.
        /// </summary>
        private static string L(string key, string fallback)
        {
            string value = LanguageManager.GetString(key);
            return string.Equals(value, key, StringComparison.Ordinal) ? fallback : value;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            // IsRunButtonEnabled follows CanRunCurrentSkill, so bindings to it are refreshed
            // together with it.
            if (string.Equals(propertyName, nameof(CanRunCurrentSkill), StringComparison.Ordinal))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunButtonEnabled)));
            }
        }
    }
}
