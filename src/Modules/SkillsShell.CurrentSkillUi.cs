/*
 * Part of the skills shell that sets up and switches the current skill. It builds the static
 * before/after examples and creates skill descriptors, with their icon, credit label and
 * input/output rules taken from the action string. It also keeps the shell in step with the module
 * hosted for that skill. SelectSkill is the central path: it resets per-skill session state, swaps
 * the hosted module and then pushes attachments and prompt state into it. Event handlers on the
 * hosted WindowRender or MoreDetail copy running state, result paths and input images back into
 * the shell, moving to the UI thread first when needed. A versioned, deferred refresh then redraws
 * the output only if nothing has changed while it waited.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AIDesktopTools.Modules
{
    public partial class SkillsShell
    {
        /// <summary>
        /// Rebuilds the four fixed comparison examples. Each title comes from L with an English
        /// fallback, and the image paths are resource-relative.
        /// </summary>
        private void BuildLocalScreenRenderExamples()
        {
            // Clearing first means a second call replaces the list rather than adding a duplicate
            // set of four entries.
            LocalScreenRenderExamples.Clear();
            LocalScreenRenderExamples.Add(new SkillComparisonExample
            {
                Title = L("Skills_RoomMultiAngle", "Multi-View Generator"),
                BeforeImagePath = "/Resource/room_multi_angle_gen_before.png",
                AfterImagePath = "/Resource/room_multi_angle_gen_after.png"
            });
            LocalScreenRenderExamples.Add(new SkillComparisonExample
            {
                Title = L("Skills_BackgroundChange", "Background Change"),
                BeforeImagePath = "/Resource/replacebg_before.jpg",
                AfterImagePath = "/Resource/replacebg_after.jpg"
            });
            LocalScreenRenderExamples.Add(new SkillComparisonExample
            {
                Title = L("Skills_RoomFurnitureRemove", "Room Furniture Remove"),
                BeforeImagePath = "/Resource/clearfurniture_before.png",
                AfterImagePath = "/Resource/clearfurniture_after.png"
            });
            LocalScreenRenderExamples.Add(new SkillComparisonExample
            {
                Title = L("Skills_AIRedraw", "AI Redraw"),
                BeforeImagePath = "/Resource/ai_redraw_before.png",
                AfterImagePath = "/Resource/ai_redraw_after.png"
            });
        }

        /// <summary>
        /// Uses ActionIconMap for a non-empty action. A null or empty action, or one without a map
        /// entry, falls back to the shared IconImage.
        /// </summary>
        private static string GetIconForAction(string action)
        {
            if (!string.IsNullOrEmpty(action) && ActionIconMap.TryGetValue(action, out string icon))
            {
                return icon;
            }

            return IconImage;
        }

        /// <summary>
        /// Builds the credit label shown on a skill. Priced actions take their cost from APICost or
        /// a literal and keep a literal fallback. The two free actions return early without a
        /// points suffix, and any other action gets an empty label. Example: if
        /// APICost.ReplicateAPI is "0", the 4K upscaler falls back to "8", which gives "8 pts" in
        /// English.
        /// </summary>
        private static string GetSkillCreditText(string action)
        {
            string cost;
            string fallbackCost;

            // Every branch compares case-insensitively, so "roommultianglegen" takes the same path
            // as "RoomMultiAngleGen".
            if (string.Equals(action, "RoomMultiAngleGen", StringComparison.OrdinalIgnoreCase))
            {
                cost = APICost.AIMultiAngleGenAPI;
                fallbackCost = "10";
            }
            else if (string.Equals(action, "ObjMultiView", StringComparison.OrdinalIgnoreCase))
            {
                // This action has no APICost entry, so the cost and the fallback are the same
                // literal.
                cost = "18";
                fallbackCost = "18";
            }
            else if (string.Equals(action, "Image4KUpscaler", StringComparison.OrdinalIgnoreCase))
            {
                cost = APICost.ReplicateAPI;
                fallbackCost = "8";
            }
            else if (string.Equals(action, "NanoBananaPro", StringComparison.OrdinalIgnoreCase))
            {
                cost = APICost.NanoBananaProAPI;
                fallbackCost = "18-30";
            }
            else if (string.Equals(action, "NanoBanana", StringComparison.OrdinalIgnoreCase))
            {
                cost = APICost.NanoBananaV1API;
                fallbackCost = "8";
            }
            else if (string.Equals(action, "GptImage2", StringComparison.OrdinalIgnoreCase))
            {
                cost = APICost.GptImage2API;
                fallbackCost = "14-50";
            }
            else if (string.Equals(action, "Img2Video", StringComparison.OrdinalIgnoreCase))
            {
                // The cost is a range string, and the fallback is that same value, so a blank or
                // "0" range is kept as it is by the check below.
                cost = APICost.KlingImg2VideoAPI.getScoreRange();
                fallbackCost = cost;
            }
            else if (string.Equals(action, "RemoveWatermark", StringComparison.OrdinalIgnoreCase))
            {
                // Returns straight away, so neither the fallback check nor the language-dependent
                // suffix applies.
                return "Free";
            }
            else if (string.Equals(action, "RemoveBg", StringComparison.OrdinalIgnoreCase))
            {
                // Picks the free label by UI language and adds no points suffix.
                return IsEnglish() ? "Free" : "免费";
            }
            else if (string.Equals(action, "ReplaceBg", StringComparison.OrdinalIgnoreCase))
            {
                // Fixed range literal. A range text never equals "0", so the fallback check below
                // leaves it alone.
                cost = "15-18";
                fallbackCost = cost;
            }
            else
            {
                // An empty label means an unpriced action shows no credit text at all.
                return "";
            }

            // Treats null, whitespace or "0" as "not configured" and uses the branch's literal
            // instead. Example: NanoBananaV1API blank gives "8".
            if (string.IsNullOrWhiteSpace(cost) || string.Equals(cost, "0", StringComparison.OrdinalIgnoreCase))
            {
                cost = fallbackCost;
            }

            // Only the suffix depends on language; the number or range text is the same in both.
            return IsEnglish() ? cost + " pts" : cost + "积分";
        }

        /// <summary>
        /// Creates the descriptor for a runnable skill. Output kind, image limits and prompt flags
        /// are all worked out from the action and the input mode. The image-to-description action
        /// counts as extraction: its output is text, it takes no prompt and it has no parameter
        /// drawer. isFeatured only controls example placeholders.
        /// </summary>
        private SkillDescriptor CreateSkill(
            string action,
            string title,
            string shortTitle,
            SkillInputMode inputMode,
            bool isFeatured = false)
        {
            // Extraction is checked before the input mode, so Img2Desc outputs text even if it is
            // given FileOutput mode.
            var isExtraction = string.Equals(action, "Img2Desc", StringComparison.OrdinalIgnoreCase);
            // The output kind is picked in order: extraction gives Text, FileOutput gives File,
            // and anything else gives Image. A prompt is required for PromptFirst and MultiImage
            // modes, and for Img2Video in any mode. PromptFirst skills get no parameter drawer.
            // Image limits come from SkillDescriptor's defaults.
            return new SkillDescriptor
            {
                Action = action,
                Title = title,
                ShortTitle = shortTitle,
                CreditText = GetSkillCreditText(action),
                Category = "",
                IconData = GetIconForAction(action),
                InputMode = inputMode,
                OutputKind = isExtraction
                    ? SkillOutputKind.Text
                    : inputMode == SkillInputMode.FileOutput
                        ? SkillOutputKind.File
                        : SkillOutputKind.Image,
                MinImages = SkillDescriptor.GetDefaultMinImages(inputMode),
                MaxImages = SkillDescriptor.GetDefaultMaxImages(action, inputMode),
                PromptRequired = inputMode == SkillInputMode.PromptFirst ||
                                 inputMode == SkillInputMode.MultiImage ||
                                 string.Equals(action, "Img2Video", StringComparison.OrdinalIgnoreCase),
                SupportsPrompt = !isExtraction,
                HasParameterDrawer = !isExtraction && inputMode != SkillInputMode.PromptFirst,
                ShowExamplePlaceholders = isFeatured
            };
        }

        /// <summary>
        /// Creates a navigation tile instead of a runnable skill. SelectSkill sees
        /// OpensDesignToolset and opens the panel for DesignToolsetMode rather than making the tile
        /// current. The Action is "DesignToolset:" plus the mode. It takes no images or prompt,
        /// produces no output and has no credit text.
        /// </summary>
        private SkillDescriptor CreateDesignToolsetEntry(
            string mode,
            string title,
            string shortTitle,
            string iconData)
        {
            // MinImages and MaxImages of 0 together with OutputKind.None mean this entry never
            // feeds the attachment or output logic.
            return new SkillDescriptor
            {
                Action = "DesignToolset:" + mode,
                Title = title,
                ShortTitle = shortTitle,
                Category = "",
                IconData = iconData,
                InputMode = SkillInputMode.UploadFirst,
                OutputKind = SkillOutputKind.None,
                MinImages = 0,
                MaxImages = 0,
                PromptRequired = false,
                SupportsPrompt = false,
                HasParameterDrawer = false,
                ShowExamplePlaceholders = false,
                OpensDesignToolset = true,
                IsNavigationEntry = true,
                DesignToolsetMode = mode
            };
        }

        /// <summary>
        /// Walks the groups in order and takes the first item that is not a toolset tile. Choosing
        /// a tile would open the panel and leave no current skill. If no such item exists, nothing
        /// is selected and CurrentSkill is not changed.
        /// </summary>
        private void SelectFirstSkill()
        {
            var first = SkillGroups
                .SelectMany(g => g.Items)
                .FirstOrDefault(item => !item.OpensDesignToolset);
            if (first != null)
            {
                SelectSkill(first);
            }
        }

        /// <summary>
        /// The default overload closes any open design toolset as part of the selection.
        /// </summary>
        private void SelectSkill(SkillDescriptor skill)
        {
            SelectSkill(skill, false);
        }

        /// <summary>
        /// Order matters. Session state is reset and the old hosted module is cleared before
        /// CurrentSkill changes. After that, every step reads the new CurrentSkill and the newly
        /// configured HostedModule.
        /// </summary>
        private void SelectSkill(SkillDescriptor skill, bool keepDesignToolsetOpen)
        {
            // A null skill is ignored, so the selection and hosted state stay as they are.
            if (skill == null)
            {
                return;
            }

            // A toolset tile returns before any IsSelected flag or CurrentSkill changes, so the
            // previously selected skill stays current behind the panel.
            if (skill.OpensDesignToolset)
            {
                OpenDesignToolset(skill.DesignToolsetMode);
                return;
            }

            // Passing true keeps the open toolset panel and its item list. Otherwise an active
            // mode, meaning a non-empty mode, is closed first.
            if (!keepDesignToolsetOpen && !string.IsNullOrEmpty(activeDesignToolsetMode))
            {
                CloseDesignToolset();
            }

            // Compares by reference. The chosen item is marked and every other enumerated item is
            // cleared, so a stale highlight cannot survive from an earlier selection.
            foreach (var item in EnumerateAllSkillItems())
            {
                item.IsSelected = item == skill;
            }

            // Resets the per-skill session: submission flag, object-replace input session and
            // mask, continue-editing result, screen-render result and the hosted module. This
            // stops the new skill from inheriting the old skill's output.
            IsSkillPickerOpen = false;
            hasSubmittedCurrentSkill = false;
            hasStartedObjectReplaceInputSession = false;
            SetObjectReplaceMaskSelection(false, false);
            continueEditingResultPath = "";
            ClearLocalScreenRenderResult();
            ClearHostedModule();

            // Assigned only after the hosted module is cleared and before the steps below, because
            // they all look at CurrentSkill.
            CurrentSkill = skill;
            TB_SkillsPrompt?.Clear();
            // Only the interior redesign skill has a redesign mode and a requirements box to
            // reset.
            if (IsInteriorRedesignSkill(CurrentSkill))
            {
                ResetInteriorRedesignModeToDefault();
                TB_InteriorRequirements?.Clear();
            }
            // Attachments are trimmed to the new skill's limits before the host is configured and
            // before they are pushed into it.
            TrimAttachedImagesForCurrentSkill();
            ConfigureCurrentSkillInHost();
            // Must run after ConfigureCurrentSkillInHost, because it checks whether HostedModule
            // is a WindowRender.
            RefreshLocalScreenRenderPanelForCurrentSkill();
            ApplyAttachedImagesToHostedModule();
            ApplyPromptFirstStateToHostedModule();
            // The deferred restore runs after the immediate apply above, for a host that is not
            // yet ready to take the images at once.
            ScheduleAttachedImagesRestoreForHostedModule();
        }

        /// <summary>
        /// Any mode other than "architecture", compared case-insensitively and including null,
        /// becomes "interior". While the panel is open the mode is one of these two values; an
        /// empty mode means closed. The picker is closed and the item list rebuilt before the
        /// bindings are notified.
        /// </summary>
        private void OpenDesignToolset(string mode)
        {
            IsSkillPickerOpen = false;
            activeDesignToolsetMode = string.Equals(mode, "architecture", StringComparison.OrdinalIgnoreCase)
                ? "architecture"
                : "interior";

            BuildDesignToolsetItems();
            NotifyDesignToolsetStateChanged();
        }

        /// <summary>
        /// An empty mode is the closed state that SelectSkill and the localization refresh test
        /// for.
        /// </summary>
        private void CloseDesignToolset()
        {
            activeDesignToolsetMode = "";
            DesignToolsetItems.Clear();
            NotifyDesignToolsetStateChanged();
        }

        /// <summary>
        /// Raises change notifications for the rail, the toolset panel, the screen-render panel
        /// visibility and the selected title, so the bindings read them again.
        /// </summary>
        private void NotifyDesignToolsetStateChanged()
        {
            OnPropertyChanged(nameof(RootSkillRailVisibility));
            OnPropertyChanged(nameof(DesignToolsetPanelVisibility));
            OnPropertyChanged(nameof(LocalScreenRenderPanelVisibility));
            OnPropertyChanged(nameof(DesignToolsetSelectedTitle));
        }

        /// <summary>
        /// A wider set than for the toolset, because opening or closing the screen-render panel
        /// also affects result, input, example, composer and face-toggle visibility.
        /// </summary>
        private void NotifyLocalScreenRenderPanelStateChanged()
        {
            OnPropertyChanged(nameof(RootSkillRailVisibility));
            OnPropertyChanged(nameof(DesignToolsetPanelVisibility));
            OnPropertyChanged(nameof(LocalScreenRenderPanelVisibility));
            OnPropertyChanged(nameof(LocalScreenRenderResultVisibility));
            OnPropertyChanged(nameof(LocalScreenRenderInputVisibility));
            OnPropertyChanged(nameof(LocalScreenRenderExamplesVisibility));
            OnPropertyChanged(nameof(MultiViewGeneratorExamplesVisibility));
            OnPropertyChanged(nameof(DefaultComparisonExamplesVisibility));
            OnPropertyChanged(nameof(Img2VideoExampleVisibility));
            OnPropertyChanged(nameof(ComposerVisibility));
            OnPropertyChanged(nameof(FaceToggleVisibility));
        }

        /// <summary>
        /// For any other skill, it closes the panel, drops the borrowed parameter panel and
        /// unsubscribes by passing null. For the screen-render skill with a WindowRender host, it
        /// subscribes and borrows that module's parameter panel. If the host is not a WindowRender,
        /// state is left unchanged.
        /// </summary>
        private void RefreshLocalScreenRenderPanelForCurrentSkill()
        {
            if (!IsLocalScreenRenderSkill(CurrentSkill))
            {
                isLocalScreenRenderPanelOpen = false;
                LocalScreenRenderParameterPanel = null;
                SubscribeLocalScreenRenderResult(null);
                NotifyLocalScreenRenderPanelStateChanged();
                return;
            }

            if (HostedModule is WindowRender windowRender)
            {
                SubscribeLocalScreenRenderResult(windowRender);
                var parameterPanel = windowRender.GetWindowCaptureParameterPanel();
                // A WPF element can have only one logical parent, so a new panel is removed from
                // its old parent before it is shown here. The reference check avoids detaching the
                // panel that is already shown.
                if (!ReferenceEquals(LocalScreenRenderParameterPanel, parameterPanel))
                {
                    DetachFromParent(parameterPanel);
                    LocalScreenRenderParameterPanel = parameterPanel;
                }

                // The panel counts as open only when the WindowRender actually returned a
                // parameter panel.
                isLocalScreenRenderPanelOpen = parameterPanel != null;
                NotifyLocalScreenRenderPanelStateChanged();
            }
        }

        /// <summary>
        /// Swaps event subscriptions from the old WindowRender to the new one, and null just
        /// unsubscribes. Calling it with the same instance removes each handler and adds it back,
        /// so it still ends with one subscription. The running state is then synced to the new
        /// module's flag, or to false when it is null.
        /// </summary>
        private void SubscribeLocalScreenRenderResult(WindowRender windowRender)
        {
            if (subscribedLocalScreenRender != null)
            {
                subscribedLocalScreenRender.PreviewImagePathChanged -= WindowRender_PreviewImagePathChanged;
                subscribedLocalScreenRender.HostedResultImageChanged -= WindowRender_HostedResultImageChanged;
                subscribedLocalScreenRender.HostedRunStatusChanged -= WindowRender_HostedRunStatusChanged;
                subscribedLocalScreenRender.HostedInputClearRequested -= WindowRender_HostedInputClearRequested;
            }

            subscribedLocalScreenRender = windowRender;

            if (subscribedLocalScreenRender != null)
            {
                subscribedLocalScreenRender.PreviewImagePathChanged += WindowRender_PreviewImagePathChanged;
                subscribedLocalScreenRender.HostedResultImageChanged += WindowRender_HostedResultImageChanged;
                subscribedLocalScreenRender.HostedRunStatusChanged += WindowRender_HostedRunStatusChanged;
                subscribedLocalScreenRender.HostedInputClearRequested += WindowRender_HostedInputClearRequested;
            }

            UpdateHostedModuleRunningState(subscribedLocalScreenRender != null &&
                                           subscribedLocalScreenRender.IsHostedGenerationRunning);
        }

        private void WindowRender_HostedRunStatusChanged(bool isRunning)
        {
            UpdateHostedModuleRunningState(isRunning);
        }

        /// <summary>
        /// The hosted module asks for its inputs to be cleared, and the shell clears its own
        /// attached images to match.
        /// </summary>
        private void WindowRender_HostedInputClearRequested()
        {
            ClearAttachedImagesForCurrentSkill();
        }

        /// <summary>
        /// The same swap pattern for MoreDetail, except that the same instance returns early. In
        /// that case the running state is not synced again. The running flag comes from
        /// isAPIWorking.
        /// </summary>
        private void SubscribeHostedInputImageChanges(MoreDetail moreDetail)
        {
            if (ReferenceEquals(subscribedMoreDetailInputImages, moreDetail))
            {
                return;
            }

            if (subscribedMoreDetailInputImages != null)
            {
                subscribedMoreDetailInputImages.HostedInputImagesChanged -= MoreDetail_HostedInputImagesChanged;
                subscribedMoreDetailInputImages.HostedRunStatusChanged -= MoreDetail_HostedRunStatusChanged;
                subscribedMoreDetailInputImages.HostedResultImageChanged -= MoreDetail_HostedResultImageChanged;
            }

            subscribedMoreDetailInputImages = moreDetail;

            if (subscribedMoreDetailInputImages != null)
            {
                subscribedMoreDetailInputImages.HostedInputImagesChanged += MoreDetail_HostedInputImagesChanged;
                subscribedMoreDetailInputImages.HostedRunStatusChanged += MoreDetail_HostedRunStatusChanged;
                subscribedMoreDetailInputImages.HostedResultImageChanged += MoreDetail_HostedResultImageChanged;
            }

            UpdateHostedModuleRunningState(subscribedMoreDetailInputImages != null &&
                                           subscribedMoreDetailInputImages.isAPIWorking);
        }

        /// <summary>
        /// While the shell is pushing its own images into the host, echo events are ignored, so a
        /// push is not copied straight back.
        /// </summary>
        private void MoreDetail_HostedInputImagesChanged(System.Collections.Generic.IList<string> imagePaths)
        {
            if (isSyncingAttachedImagesToHostedModule)
            {
                return;
            }

            // Object replace keeps its scene image in slot 0 rather than in the general attachment
            // list.
            if (IsObjectReplaceSkill(CurrentSkill))
            {
                SyncObjectReplaceSceneFromHostedModule(imagePaths);
                return;
            }

            SyncAttachedImagesFromHostedModule(imagePaths);
        }

        /// <summary>
        /// Takes the first path that IsSupportedImageFile accepts, or "" for a null or unmatched
        /// list. An unchanged path, compared case-insensitively, does nothing. An empty path clears
        /// slot 0, and anything else is set as its image.
        /// </summary>
        private void SyncObjectReplaceSceneFromHostedModule(System.Collections.Generic.IList<string> imagePaths)
        {
            // Without a slot 0 there is nowhere to put the scene, so the event is dropped.
            var slot = ObjectReplaceAttachmentSlots.FirstOrDefault(item => item.SlotIndex == 0);
            if (slot == null)
            {
                return;
            }

            var incomingPath = imagePaths?.FirstOrDefault(IsSupportedImageFile) ?? "";

            if (string.Equals(slot.FilePath, incomingPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.IsNullOrEmpty(incomingPath))
            {
                ClearObjectReplaceSlot(slot.SlotIndex);
                return;
            }

            SetObjectReplaceSlotImage(slot.SlotIndex, incomingPath);
        }

        private void MoreDetail_HostedRunStatusChanged(bool isRunning)
        {
            UpdateHostedModuleRunningState(isRunning);
        }

        /// <summary>
        /// Host events can arrive off the UI thread. Invoke runs the same handler again on the
        /// dispatcher and blocks until it finishes, then this call returns.
        /// </summary>
        private void MoreDetail_HostedResultImageChanged(string imagePath)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => MoreDetail_HostedResultImageChanged(imagePath));
                return;
            }

            CaptureContinueEditingResult(imagePath);
            ScheduleHostedOutputPresentationRefresh();
        }

        /// <summary>
        /// Moves to the UI thread, then acts only when the value changes, so repeated identical
        /// reports raise no notifications. Starting a run clears the continue-editing path so no
        /// earlier result is offered. Finishing a run schedules an output refresh.
        /// </summary>
        private void UpdateHostedModuleRunningState(bool isRunning)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateHostedModuleRunningState(isRunning));
                return;
            }

            if (isHostedModuleRunning == isRunning)
            {
                return;
            }

            isHostedModuleRunning = isRunning;
            if (isRunning)
            {
                continueEditingResultPath = "";
            }

            OnPropertyChanged(nameof(CanRunCurrentSkill));
            OnPropertyChanged(nameof(CanEditSkillInputs));
            OnPropertyChanged(nameof(HostedOutputLoadingVisibility));
            OnPropertyChanged(nameof(ContinueEditingVisibility));

            if (!isRunning)
            {
                ScheduleHostedOutputPresentationRefresh();
            }
        }

        /// <summary>
        /// Debounces using a version counter. Each call takes the next number, and the queued
        /// callback acts only if it is still the newest. Module and skill must be unchanged and no
        /// run may be in progress. Example: three results in quick succession queue versions 1, 2
        /// and 3, and only the third callback does any work. ContextIdle priority queues it behind
        /// normal and render dispatcher work.
        /// </summary>
        private void ScheduleHostedOutputPresentationRefresh()
        {
            var refreshVersion = ++hostedOutputPresentationRefreshVersion;
            var expectedModule = HostedModule;
            var expectedSkill = CurrentSkill;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // If any check fails, the refresh is dropped without any effect; the next schedule
                // call will try again.
                if (refreshVersion != hostedOutputPresentationRefreshVersion ||
                    isHostedModuleRunning ||
                    !isOutputFace ||
                    expectedModule == null ||
                    !ReferenceEquals(expectedModule, HostedModule) ||
                    !ReferenceEquals(expectedSkill, CurrentSkill))
                {
                    return;
                }

                // Applies the face and refreshes the MoreDetail presentation. It then invalidates
                // both the content and the module and forces a synchronous UpdateLayout, so the
                // clip is computed against the new layout before the final repaint.
                ApplyFaceToHostedModule();
                (expectedModule as MoreDetail)?.RefreshHostedResultPresentation();
                CC_SkillsContent?.InvalidateMeasure();
                CC_SkillsContent?.InvalidateArrange();
                expectedModule.InvalidateMeasure();
                expectedModule.InvalidateArrange();
                CC_SkillsContent?.UpdateLayout();
                UpdateHostedContentClip();
                CC_SkillsContent?.InvalidateVisual();
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Shows a preview only for the screen-render skill after the user has submitted. A null or
        /// missing file is ignored, so the earlier preview stays on screen.
        /// </summary>
        private void WindowRender_PreviewImagePathChanged(string imagePath)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => WindowRender_PreviewImagePathChanged(imagePath));
                return;
            }

            if (!IsLocalScreenRenderSkill(CurrentSkill) || !hasSubmittedCurrentSkill)
            {
                return;
            }

            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                return;
            }

            LocalScreenRenderResultImage = ImageUtils.getImageSource(imagePath);
            NotifyPreviewStateChanged();
        }

        /// <summary>
        /// Same flow as the MoreDetail result handler: move to the UI thread, record the path for
        /// continue editing, then queue a refresh.
        /// </summary>
        private void WindowRender_HostedResultImageChanged(string imagePath)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => WindowRender_HostedResultImageChanged(imagePath));
                return;
            }

            CaptureContinueEditingResult(imagePath);
            ScheduleHostedOutputPresentationRefresh();
        }

        /// <summary>
        /// Clearing the image changes which of the result, input and example areas should show, so
        /// each of those visibilities is raised.
        /// </summary>
        private void ClearLocalScreenRenderResult()
        {
            LocalScreenRenderResultImage = null;
            OnPropertyChanged(nameof(LocalScreenRenderResultVisibility));
            OnPropertyChanged(nameof(LocalScreenRenderInputVisibility));
            OnPropertyChanged(nameof(LocalScreenRenderExamplesVisibility));
            OnPropertyChanged(nameof(MultiViewGeneratorExamplesVisibility));
            OnPropertyChanged(nameof(DefaultComparisonExamplesVisibility));
            OnPropertyChanged(nameof(Img2VideoExampleVisibility));
        }

        /// <summary>
        /// Handles Panel, ContentControl and Decorator parents. A null element, no parent or any
        /// other parent type is left as it is.
        /// </summary>
        private static void DetachFromParent(FrameworkElement element)
        {
            if (element == null)
            {
                return;
            }

            if (element.Parent is Panel panel)
            {
                panel.Children.Remove(element);
            }
            else if (element.Parent is ContentControl contentControl)
            {
                contentControl.Content = null;
            }
            else if (element.Parent is Decorator decorator)
            {
                decorator.Child = null;
            }
        }

        /// <summary>
        /// Each of these predicates compares the action case-insensitively. A null skill yields a
        /// null action, and string.Equals then returns false.
        /// </summary>
        private static bool IsLocalScreenRenderSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "WindowCapRender", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMultiViewGeneratorSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "RoomMultiAngleGen", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsObject6ViewSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "ObjMultiView", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNanoBananaProSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "NanoBananaPro", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNanoBananaSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "NanoBanana", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsGptImage2Skill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "GptImage2", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsImage4KUpscalerSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "Image4KUpscaler", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRemoveWatermarkSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "RemoveWatermark", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRemoveBackgroundSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "RemoveBg", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsObjectReplaceSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "ReplaceBg", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRoomFurnitureRemoveSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "RoomFurnRemove", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsStyleTransferSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "FengGeZhuanHuan", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsImg2VideoSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "Img2Video", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFurnitureListSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "FurnitureList", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsImageToPromptSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "Img2Desc", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsImageToDxfSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "Img2DXF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for either of the two related image actions listed above.
        /// </summary>
        private static bool IsNanoBananaFamilySkill(SkillDescriptor skill)
        {
            return IsNanoBananaProSkill(skill) || IsNanoBananaSkill(skill);
        }

        /// <summary>
        /// The white-model render action and the detailed 3D render action share the interior
        /// render engine.
        /// </summary>
        private static bool IsInteriorRenderEngineSkill(SkillDescriptor skill)
        {
            return IsWhiteModelRenderSkill(skill) ||
                   string.Equals(skill?.Action, "3Ddetailedrender", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsArchitectureRenderSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "ArchPlanDesign", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(skill?.Action, "ArchAerialRender", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(skill?.Action, "ArchDetailRender", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Skills with an engine choice are the interior engine pair and the three architecture
        /// actions.
        /// </summary>
        private static bool SupportsRenderEngineSelection(SkillDescriptor skill)
        {
            return IsInteriorRenderEngineSkill(skill) || IsArchitectureRenderSkill(skill);
        }

        /// <summary>
        /// Adds the collage render to the engine-selection skills for the prompt-template feature.
        /// </summary>
        private static bool SupportsInteriorToolPromptTemplate(SkillDescriptor skill)
        {
            return SupportsRenderEngineSelection(skill) || IsCollageRenderSkill(skill);
        }

        private static bool IsWhiteModelRenderSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "TiKuai", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCollageRenderSkill(SkillDescriptor skill)
        {
            return string.Equals(skill?.Action, "SuRender", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Combines the individual predicates with two interior checks. A match means the skill
        /// uses the default comparison examples.
        /// </summary>
        private static bool IsDefaultComparisonExampleSkill(SkillDescriptor skill)
        {
            return IsMultiViewGeneratorSkill(skill) ||
                   IsObject6ViewSkill(skill) ||
                   IsNanoBananaFamilySkill(skill) ||
                   IsGptImage2Skill(skill) ||
                   IsImage4KUpscalerSkill(skill) ||
                   IsRemoveBackgroundSkill(skill) ||
                   IsObjectReplaceSkill(skill) ||
                   IsRoomFurnitureRemoveSkill(skill) ||
                   IsRemoveWatermarkSkill(skill) ||
                   IsStyleTransferSkill(skill) ||
                   IsImg2VideoSkill(skill) ||
                   IsFurnitureListSkill(skill) ||
                   IsInteriorToolComparisonSkill(skill) ||
                   IsInteriorRedesignSkill(skill);
        }

        /// <summary>
        /// Rebuilds the panel list from a fixed action list for the active mode. Actions that
        /// FindSkillByAction cannot resolve are skipped, so the list can be shorter than the array.
        /// PreviewImagePath is set on the found descriptor itself, not on a copy.
        /// </summary>
        private void BuildDesignToolsetItems()
        {
            DesignToolsetItems.Clear();

            // Any mode other than "architecture" takes the interior list of eight actions.
            var actions = string.Equals(activeDesignToolsetMode, "architecture", StringComparison.OrdinalIgnoreCase)
                ? new[] { "ArchPlanDesign", "ArchAerialRender", "ArchDetailRender" }
                : new[] { "MaoPiAutoRender", "TiKuai", "3Ddetailedrender", "SuRender", "RoomFurnRemove", "FurnitureList", "LayoutGeneration", "LayoutRender" };

            foreach (var action in actions)
            {
                var skill = FindSkillByAction(action);
                if (skill != null)
                {
                    skill.PreviewImagePath = GetDesignToolsetPreviewPath(action);
                    DesignToolsetItems.Add(skill);
                }
            }
        }

        /// <summary>
        /// Applies the toolset localization to the hidden skills again and rebuilds the open panel
        /// so that its entries are read again. It then raises the current-skill and header
        /// properties so the titles bind again.
        /// </summary>
        private void RefreshDesignToolsetLocalization()
        {
            foreach (var skill in hiddenSkillItems)
            {
                ApplyDesignToolsetLocalization(skill);
            }

            // A closed panel, with an empty mode, has no items to rebuild.
            if (!string.IsNullOrEmpty(activeDesignToolsetMode))
            {
                BuildDesignToolsetItems();
            }

            OnPropertyChanged(nameof(CurrentSkill));
            OnPropertyChanged(nameof(SkillHeaderTitle));
            OnPropertyChanged(nameof(DesignToolsetSelectedTitle));
        }
    }
}
