/*
 * Keeps a skill composer's attachments, fixed image slots, prompt and per-skill combo boxes in
 * step with whichever module is hosted. The Apply*ToHostedModule methods read the composer and
 * push values into the hosted module by testing its concrete type, and most of them return early
 * unless CurrentSkill is the matching kind. The Refresh*ForCurrentSkill methods reset a skill's
 * combo boxes to their default tags, and the SelectionChanged handlers push each later user
 * choice. Attachment changes flow from AttachedImages into the slot collections and on into the
 * module. Deferred work goes through the Dispatcher, guarded by version counters so that only the
 * latest scheduled callback acts.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules
{
    public partial class SkillsShell
    {
        /// <summary>
        /// Rebuilds AttachedImages from the object-replace slots, taken in SlotIndex order. The
        /// first slot with no image or with a missing file stops the loop, so later slots are
        /// skipped even if they are filled. For example, if slot 0 is empty and slot 1 is filled,
        /// nothing is attached.
        /// </summary>
        private void SyncAttachedImagesFromObjectReplaceSlots()
        {
            AttachedImages.Clear();
            foreach (SkillAttachmentSlotItem slot in ObjectReplaceAttachmentSlots.OrderBy(item => item.SlotIndex))
            {
                if (!slot.HasImage)
                {
                    break;
                }
                if (!System.IO.File.Exists(slot.FilePath))
                {
                    break;
                }
                // Adds the entry at once; its preview is loaded in the background and assigned
                // later.
                AddAttachmentItem(slot.FilePath);
            }

            // IndexText numbering has to be redone after the clear and re-adds.
            ReindexAttachments();
        }

        /// <summary>
        /// Copies AttachedImages into the object-replace slots by position. Slot i takes attachment
        /// i, and slots past the end of the list are cleared. With one attachment and two slots,
        /// slot 0 gets its path and preview, and slot 1 gets "" and a null preview.
        /// </summary>
        private void SyncObjectReplaceSlotsFromAttachedImages()
        {
            if (!IsObjectReplaceSkill(CurrentSkill))
            {
                return;
            }

            // Only this branch sets the session flag, and it never clears it. A supported file
            // that exists on disk is enough to set it.
            if (AttachedImages.Any(item => IsSupportedImageFile(item.FilePath) && System.IO.File.Exists(item.FilePath)))
            {
                hasStartedObjectReplaceInputSession = true;
            }

            for (int i = 0; i < ObjectReplaceAttachmentSlots.Count; i++)
            {
                SkillAttachmentItem item = i < AttachedImages.Count ? AttachedImages[i] : null;
                ObjectReplaceAttachmentSlots[i].FilePath = item?.FilePath ?? "";
                ObjectReplaceAttachmentSlots[i].PreviewImage = item?.PreviewImage;
            }
        }

        /// <summary>
        /// Sets the role captions of the first two object-replace slots from localized strings.
        /// With fewer than two slots it changes nothing.
        /// </summary>
        private void RefreshObjectReplaceSlotLabels()
        {
            if (ObjectReplaceAttachmentSlots.Count < 2)
            {
                return;
            }

            ObjectReplaceAttachmentSlots[0].RoleText = LanguageManager.GetString("Skills_ObjectReplaceSceneImage");
            ObjectReplaceAttachmentSlots[1].RoleText = LanguageManager.GetString("Skills_ObjectReplaceObjectImage");
        }

        /// <summary>
        /// The same captioning as above, applied to the first two style-transfer slots.
        /// </summary>
        private void RefreshStyleTransferSlotLabels()
        {
            if (StyleTransferAttachmentSlots.Count < 2)
            {
                return;
            }

            StyleTransferAttachmentSlots[0].RoleText = LanguageManager.GetString("Skills_StyleTransferOriginalImage");
            StyleTransferAttachmentSlots[1].RoleText = LanguageManager.GetString("Skills_StyleTransferReferenceImage");
        }

        /// <summary>
        /// Pushes the whole composer state into the hosted module: images first, then the prompt
        /// and aspect, then each family's parameters. Each Apply* call checks the skill kind
        /// itself, so calling all of them is harmless for skills they don't concern.
        /// </summary>
        private void ApplyComposerStateToHostedModule()
        {
            ApplyAttachedImagesToHostedModule();
            string prompt = TB_SkillsPrompt?.Text ?? "";
            // The prompt is sent when the skill needs it, when the skill is one of the listed
            // families, or when the user typed non-blank text. Otherwise a blank prompt is not
            // sent at all.
            if (CurrentSkill != null
                && (CurrentSkill.PromptRequired
                    || IsInteriorRedesignSkill(CurrentSkill)
                    || IsMultiViewGeneratorSkill(CurrentSkill)
                    || IsCollageRenderSkill(CurrentSkill)
                    || IsLayoutRenderSkill(CurrentSkill)
                    || !string.IsNullOrWhiteSpace(prompt)))
            {
                ApplyPromptToHostedModule(prompt);
            }
            ApplyAspectToHostedModule();
            ApplyRenderEngineComposerParamsToHostedModule();
            ApplyCollageRenderTypeComposerParamsToHostedModule();
            ApplyNanoBananaComposerParamsToHostedModule();
            ApplyGptImage2ComposerParamsToHostedModule();
            ApplyStyleTransferComposerParamsToHostedModule();
            ApplyImg2VideoComposerParamsToHostedModule();
            ApplyObjectReplaceComposerParamsToHostedModule();
            ApplyLayoutComposerParamsToHostedModule();
            ApplyInteriorRedesignParametersToHostedModule();
        }

        /// <summary>
        /// A narrower push used only for PromptFirst skills: just the prompt and the aspect, with
        /// no images or family parameters.
        /// </summary>
        private void ApplyPromptFirstStateToHostedModule()
        {
            if (CurrentSkill == null || CurrentSkill.InputMode != SkillInputMode.PromptFirst)
            {
                return;
            }

            ApplyPromptToHostedModule(TB_SkillsPrompt?.Text ?? "");
            ApplyAspectToHostedModule();
        }

        /// <summary>
        /// Sends the current attachments to the hosted module and returns whatever the module
        /// reports, or false when no branch matches. The existing paths are collected before the
        /// null check, but they are only used once a module is present.
        /// </summary>
        private bool ApplyAttachedImagesToHostedModule()
        {
            var existingImages = GetExistingAttachedImagePaths();

            if (HostedModule == null)
            {
                return false;
            }

            // The flag stays set for the whole push so that other code can tell this sync is
            // running. The finally block clears it on every return path and when a module call
            // throws.
            isSyncingAttachedImagesToHostedModule = true;
            try
            {
                // Object replace is checked first. Its two slots are passed by position even when
                // both are empty, so this path never reaches the clear branch below.
                if (HostedModule is MoreDetail objectReplaceHostedModel
                    && IsObjectReplaceSkill(CurrentSkill))
                {
                    return objectReplaceHostedModel.ApplyObjectReplaceSkillInputImages(
                        GetExistingObjectReplaceSlotPath(0),
                        GetExistingObjectReplaceSlotPath(1));
                }

                // With no usable images, each known module type is told to clear its input.
                // Img2Desc has no result to report, so that branch always returns true.
                if (existingImages.Count == 0)
                {
                    if (HostedModule is WindowRender imageHostedModel)
                    {
                        return imageHostedModel.ClearSkillInputImage();
                    }

                    if (HostedModule is MoreDetail moreHostedModel)
                    {
                        return moreHostedModel.ClearSkillInputImages();
                    }

                    if (HostedModule is Img2Desc img2DescHostedModel)
                    {
                        img2DescHostedModel.SetInputImage("");
                        return true;
                    }

                    return false;
                }

                if (HostedModule is WindowRender imageHostedModel2)
                {
                    return imageHostedModel2.ApplySkillInputImages(existingImages);
                }

                if (HostedModule is MoreDetail moreHostedModel2)
                {
                    // Multi-view skills use their own entry point on the same module type.
                    if (IsMultiViewGeneratorSkill(CurrentSkill))
                    {
                        return moreHostedModel2.ApplyMultiViewSkillInputImages(existingImages);
                    }

                    return moreHostedModel2.ApplySkillInputImages(existingImages);
                }

                if (HostedModule is Img2Desc img2DescHostedModel2)
                {
                    // Img2Desc takes a single image, so only the first existing path is used.
                    img2DescHostedModel2.SetInputImage(existingImages[0]);
                    return true;
                }

                return false;
            }
            finally
            {
                isSyncingAttachedImagesToHostedModule = false;
            }
        }

        /// <summary>
        /// Returns the slot's path only if the file still exists. A missing slot or missing file
        /// gives "", which the module call above receives as "no image".
        /// </summary>
        private string GetExistingObjectReplaceSlotPath(int slotIndex)
        {
            SkillAttachmentSlotItem slot = ObjectReplaceAttachmentSlots.FirstOrDefault(item => item.SlotIndex == slotIndex);
            if (slot == null || !System.IO.File.Exists(slot.FilePath))
            {
                return "";
            }

            return slot.FilePath;
        }

        /// <summary>
        /// Queues a re-push of images and face at Loaded priority, after pending layout work. Each
        /// call increments hostedInputRestoreVersion, so only the newest queued callback acts. With
        /// two calls, the first callback sees version 2 instead of 1 and returns.
        /// </summary>
        private void ScheduleAttachedImagesRestoreForHostedModule()
        {
            int restoreVersion = ++hostedInputRestoreVersion;
            SkillDescriptor expectedSkill = CurrentSkill;
            System.Windows.Controls.UserControl expectedModule = HostedModule;
            // The counter is incremented before this check, so even a call that returns here makes
            // any earlier queued callback exit.
            if (expectedSkill == null || expectedModule == null)
            {
                return;
            }

            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // The skill or hosted module may have changed while the callback was queued. The
                // reference checks make sure the images are never pushed into a different module.
                if (restoreVersion != hostedInputRestoreVersion
                    || !ReferenceEquals(CurrentSkill, expectedSkill)
                    || !ReferenceEquals(HostedModule, expectedModule))
                {
                    return;
                }

                ApplyAttachedImagesToHostedModule();
                ApplyFaceToHostedModule();
                ScheduleInteriorToolInputPresentationRefresh();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Static and null-tolerant: skill?.Action handles a null skill, and the Action string is
        /// compared ignoring case.
        /// </summary>
        private static bool RequiresDeferredInteriorToolInputRefresh(SkillDescriptor skill)
        {
            return IsInteriorRenderEngineSkill(skill)
                || IsCollageRenderSkill(skill)
                || IsLayoutGenerationSkill(skill)
                || string.Equals(skill?.Action, "LayoutRender", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Schedules a re-push of images plus a full layout invalidation at ContextIdle priority,
        /// for skills that need it. It does nothing while the output face is shown, when no module
        /// is hosted, or when no attached image exists.
        /// </summary>
        private void ScheduleInteriorToolInputPresentationRefresh()
        {
            if (!RequiresDeferredInteriorToolInputRefresh(CurrentSkill)
                || isOutputFace
                || HostedModule == null
                || GetExistingAttachedImagePaths().Count == 0)
            {
                return;
            }

            int refreshVersion = ++hostedInputPresentationRefreshVersion;
            SkillDescriptor expectedSkill = CurrentSkill;
            System.Windows.Controls.UserControl expectedModule = HostedModule;

            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // isOutputFace is checked again because the face may switch to output between
                // scheduling and running.
                if (refreshVersion != hostedInputPresentationRefreshVersion
                    || isOutputFace
                    || !ReferenceEquals(CurrentSkill, expectedSkill)
                    || !ReferenceEquals(HostedModule, expectedModule))
                {
                    return;
                }

                ApplyAttachedImagesToHostedModule();
                ApplyFaceToHostedModule();

                // Raises visibility changes first, then invalidates measure, arrange and visual on
                // the preview frame, the content host and the module, so that bindings and layout
                // are recomputed together.
                OnPropertyChanged(nameof(EmptyStateVisibility));
                OnPropertyChanged(nameof(HostedContentVisibility));
                OnPropertyChanged(nameof(ShellInputPreviewVisibility));
                NotifyShellInputPreviewLayoutChanged();

                B_SkillsPreviewFrame?.InvalidateMeasure();
                B_SkillsPreviewFrame?.InvalidateArrange();
                CC_SkillsContent?.InvalidateMeasure();
                CC_SkillsContent?.InvalidateArrange();
                expectedModule.InvalidateMeasure();
                expectedModule.InvalidateArrange();
                expectedModule.InvalidateVisual();
                B_SkillsPreviewFrame?.InvalidateVisual();
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Routes the prompt by module type. Collage skills on WindowRender use their own entry
        /// point. WindowRender paths always report true, MoreDetail reports its own result, and any
        /// other module gets false.
        /// </summary>
        private bool ApplyPromptToHostedModule(string prompt)
        {
            if (HostedModule is WindowRender windowRenderModule)
            {
                if (IsCollageRenderSkill(CurrentSkill))
                {
                    windowRenderModule.ApplyCollageSkillPrompt(prompt);
                    return true;
                }

                windowRenderModule.ApplySkillPrompt(prompt);
                return true;
            }

            if (HostedModule is MoreDetail moreModule)
            {
                return moreModule.ApplySkillPrompt(prompt);
            }

            return false;
        }

        private void RefreshNanoBananaComposerParamsForCurrentSkill()
        {
            if (!IsNanoBananaSkill(CurrentSkill))
            {
                return;
            }

            // Resets the resolution choice to the "1K" tag. Selection helpers leave the box
            // unchanged if no item has that tag.
            SelectComboBoxByTag(CB_NanoBananaResolution, "1K");
        }

        private void RefreshRenderEngineComposerParamsForCurrentSkill()
        {
            if (!SupportsRenderEngineSelection(CurrentSkill))
            {
                return;
            }

            // Resets the engine choice to the "interior_pro" tag.
            SelectComboBoxByTag(CB_RenderEngine, "interior_pro");
        }

        /// <summary>
        /// Rebuilds the two collage render-type items so that their labels carry current cost
        /// values from APICost. With preserveSelection, the tag chosen before the rebuild is read
        /// first and then selected again; otherwise the default "StructFirst" tag is used.
        /// </summary>
        private void RefreshCollageRenderTypeComposerParamsForCurrentSkill(bool preserveSelection)
        {
            if (!IsCollageRenderSkill(CurrentSkill) || CB_CollageRenderType == null)
            {
                return;
            }

            string selectedTag = preserveSelection
                ? GetComboBoxTag(CB_CollageRenderType, "StructFirst")
                : "StructFirst";

            // Clearing and refilling the items can change the selection and raise
            // SelectionChanged. This flag makes CB_CollageRenderType_SelectionChanged ignore those
            // events, and a single explicit push follows after the finally block.
            isRefreshingCollageRenderTypeOptions = true;
            try
            {
                CB_CollageRenderType.Items.Clear();
                CB_CollageRenderType.Items.Add(new ComboBoxItem()
                {
                    Content = string.Format(LanguageManager.GetString("Cloud_KeepFurniturePerspective"), APICost.RunpodComfyAPI_SuRender.getStructFirstValue()),
                    Tag = "StructFirst"
                });
                CB_CollageRenderType.Items.Add(new ComboBoxItem()
                {
                    Content = string.Format(LanguageManager.GetString("Cloud_CorrectFurniturePerspective"), APICost.RunpodComfyAPI_SuRender.getEffectFirstValue()),
                    Tag = "EffectFirst"
                });

                SelectComboBoxByTag(CB_CollageRenderType, selectedTag);
            }
            finally
            {
                isRefreshingCollageRenderTypeOptions = false;
            }

            ApplyCollageRenderTypeComposerParamsToHostedModule();
        }

        /// <summary>
        /// Resets all three GPT image options to their default tags: "1K", "medium" and "auto".
        /// </summary>
        private void RefreshGptImage2ComposerParamsForCurrentSkill()
        {
            if (!IsGptImage2Skill(CurrentSkill))
            {
                return;
            }

            SelectComboBoxByTag(CB_GptImage2Resolution, "1K");
            SelectComboBoxByTag(CB_GptImage2Quality, "medium");
            SelectComboBoxByTag(CB_GptImage2Aspect, "auto");
        }

        /// <summary>
        /// Resets the constraint choice to the "accurate" tag.
        /// </summary>
        private void RefreshStyleTransferComposerParamsForCurrentSkill()
        {
            if (!IsStyleTransferSkill(CurrentSkill))
            {
                return;
            }

            SelectComboBoxByTag(CB_StyleTransferConstraint, "accurate");
        }

        /// <summary>
        /// Resets duration and resolution, then recomputes the credit text, since the displayed
        /// cost depends on both.
        /// </summary>
        private void RefreshImg2VideoComposerParamsForCurrentSkill()
        {
            if (!IsImg2VideoSkill(CurrentSkill))
            {
                return;
            }

            SelectComboBoxByTag(CB_Img2VideoDuration, "5");
            SelectComboBoxByTag(CB_Img2VideoResolution, "720");
            RefreshImg2VideoSelectedCredit();
        }

        /// <summary>
        /// Derives the displayed cost from the selected duration and resolution tags. An unparsable
        /// tag falls back to 5 or 720: a duration tag "10" gives 10, and a tag "abc" gives 5.
        /// </summary>
        private void RefreshImg2VideoSelectedCredit()
        {
            if (!IsImg2VideoSkill(CurrentSkill))
            {
                return;
            }

            int durationSeconds = int.TryParse(GetComboBoxTag(CB_Img2VideoDuration, "5"), out var parsedDuration)
                ? parsedDuration
                : 5;
            int resolutionHeight = int.TryParse(GetComboBoxTag(CB_Img2VideoResolution, "720"), out var parsedResolution)
                ? parsedResolution
                : 720;
            string credit = APICost.KlingImg2VideoAPI.getValue(durationSeconds, resolutionHeight);
            // The suffix depends on IsEnglish: " pts" for en-US and a localized suffix for every
            // other language.
            CurrentSkill.CreditText = IsEnglish() ? credit + " pts" : credit + "积分";
        }

        /// <summary>
        /// Layout generation is tested first. A skill that is not a generation skill but is a
        /// render skill gets its plan type reset instead.
        /// </summary>
        private void RefreshLayoutComposerParamsForCurrentSkill()
        {
            if (IsLayoutGenerationSkill(CurrentSkill))
            {
                SelectComboBoxByTag(CB_LayoutGenerationStyle, "Line Drawing");
                return;
            }

            if (CurrentSkill != null && IsLayoutRenderSkill(CurrentSkill))
            {
                SelectComboBoxByTag(CB_LayoutRenderPlanType, "Residential");
            }
        }

        /// <summary>
        /// Used only for PromptFirst skills. The aspect comes from the selected item's Tag, or
        /// "auto" when nothing is selected or the tag is null, and it is pushed only into a
        /// WindowRender module.
        /// </summary>
        private void ApplyAspectToHostedModule()
        {
            if (CurrentSkill == null || CurrentSkill.InputMode != SkillInputMode.PromptFirst)
            {
                return;
            }

            string selectedAspect = "auto";
            ComboBoxItem selectedItem = CB_SkillsAspect?.SelectedItem as ComboBoxItem;
            if (selectedItem?.Tag != null)
            {
                selectedAspect = selectedItem.Tag.ToString();
            }

            if (HostedModule is WindowRender windowRenderModule)
            {
                windowRenderModule.ApplySkillTextAspect(selectedAspect);
                return;
            }

        }

        /// <summary>
        /// Pushes resolution and aspect for the Nano Banana family. Each value falls back to its
        /// default tag when the box has no tagged selection.
        /// </summary>
        private void ApplyNanoBananaComposerParamsToHostedModule()
        {
            if (!IsNanoBananaFamilySkill(CurrentSkill))
            {
                return;
            }

            if (HostedModule is MoreDetail moreModule)
            {
                moreModule.ApplyNanoBananaSkillParameters(
                    GetComboBoxTag(CB_NanoBananaResolution, "1K"),
                    GetComboBoxTag(CB_NanoBananaAspect, "auto"));
            }
        }

        /// <summary>
        /// Pushes the selected engine tag, defaulting to "interior_pro", into a WindowRender
        /// module.
        /// </summary>
        private void ApplyRenderEngineComposerParamsToHostedModule()
        {
            if (!SupportsRenderEngineSelection(CurrentSkill))
            {
                return;
            }

            if (HostedModule is WindowRender windowRenderModule)
            {
                windowRenderModule.ApplySkillRenderEngine(GetComboBoxTag(CB_RenderEngine, "interior_pro"));
            }
        }

        /// <summary>
        /// Pushes the collage render type, defaulting to "StructFirst".
        /// RefreshCollageRenderTypeComposerParamsForCurrentSkill also calls this after rebuilding
        /// the list.
        /// </summary>
        private void ApplyCollageRenderTypeComposerParamsToHostedModule()
        {
            if (!IsCollageRenderSkill(CurrentSkill))
            {
                return;
            }

            if (HostedModule is WindowRender windowRenderModule)
            {
                windowRenderModule.ApplySkillCollageRenderType(
                    GetComboBoxTag(CB_CollageRenderType, "StructFirst"));
            }
        }

        /// <summary>
        /// Passes resolution, quality and aspect to MoreDetail in that order, each with its default
        /// tag.
        /// </summary>
        private void ApplyGptImage2ComposerParamsToHostedModule()
        {
            if (!IsGptImage2Skill(CurrentSkill))
            {
                return;
            }

            if (HostedModule is MoreDetail moreModule)
            {
                moreModule.ApplyGptImage2SkillParameters(
                    GetComboBoxTag(CB_GptImage2Resolution, "1K"),
                    GetComboBoxTag(CB_GptImage2Quality, "medium"),
                    GetComboBoxTag(CB_GptImage2Aspect, "auto"));
            }
        }

        private void ApplyStyleTransferComposerParamsToHostedModule()
        {
            if (!IsStyleTransferSkill(CurrentSkill))
            {
                return;
            }

            if (HostedModule is MoreDetail moreModule)
            {
                moreModule.ApplyStyleTransferSkillParameters(
                    GetComboBoxTag(CB_StyleTransferConstraint, "accurate"));
            }
        }

        /// <summary>
        /// The duration and resolution tags are passed as strings here; only the credit calculation
        /// parses them.
        /// </summary>
        private void ApplyImg2VideoComposerParamsToHostedModule()
        {
            if (!IsImg2VideoSkill(CurrentSkill))
            {
                return;
            }

            if (HostedModule is MoreDetail moreModule)
            {
                moreModule.ApplyImg2VideoSkillParameters(
                    GetComboBoxTag(CB_Img2VideoDuration, "5"),
                    GetComboBoxTag(CB_Img2VideoResolution, "720"));
            }
        }

        /// <summary>
        /// Pushes mode and resolution, defaulting to "replace" and "1K".
        /// </summary>
        private void ApplyObjectReplaceComposerParamsToHostedModule()
        {
            if (!IsObjectReplaceSkill(CurrentSkill))
            {
                return;
            }

            if (HostedModule is MoreDetail moreModule)
            {
                moreModule.ApplyObjectReplaceSkillParameters(
                    GetComboBoxTag(CB_ObjectReplaceMode, "replace"),
                    GetComboBoxTag(CB_ObjectReplaceResolution, "1K"));
            }
        }

        /// <summary>
        /// Checks the module type before the skill. Generation wins over render, and other skills
        /// push nothing.
        /// </summary>
        private void ApplyLayoutComposerParamsToHostedModule()
        {
            if (!(HostedModule is MoreDetail moreModule))
            {
                return;
            }

            if (IsLayoutGenerationSkill(CurrentSkill))
            {
                moreModule.ApplyLayoutGenerationSkillParameters(
                    GetComboBoxTag(CB_LayoutGenerationStyle, "Line Drawing"));
            }
            else if (CurrentSkill != null && IsLayoutRenderSkill(CurrentSkill))
            {
                moreModule.ApplyLayoutRenderSkillParameters(
                    GetComboBoxTag(CB_LayoutRenderPlanType, "Residential"));
            }
        }

        /// <summary>
        /// Returns the selected item's Tag as a string. The fallback covers a null box, no
        /// selection, an item that is not a ComboBoxItem, and a null Tag.
        /// </summary>
        private static string GetComboBoxTag(ComboBox comboBox, string fallback)
        {
            ComboBoxItem item = comboBox?.SelectedItem as ComboBoxItem;
            if (item?.Tag != null)
            {
                return item.Tag.ToString();
            }

            return fallback;
        }

        /// <summary>
        /// Selects the first item whose Tag matches, ignoring case, so "medium" matches a tag
        /// "Medium". A null box, a blank tag or no match leaves the current selection as it is.
        /// </summary>
        private static void SelectComboBoxByTag(ComboBox comboBox, string tag)
        {
            if (comboBox == null || string.IsNullOrWhiteSpace(tag))
            {
                return;
            }

            foreach (object itemObject in comboBox.Items)
            {
                ComboBoxItem item = itemObject as ComboBoxItem;
                if (item?.Tag != null && string.Equals(item.Tag.ToString(), tag, System.StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
        }

        private void CB_SkillsAspect_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ApplyAspectToHostedModule();
        }

        private void CB_RenderEngine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyRenderEngineComposerParamsToHostedModule();
        }

        /// <summary>
        /// Changes raised during the item rebuild are ignored; the rebuild pushes its result
        /// itself.
        /// </summary>
        private void CB_CollageRenderType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isRefreshingCollageRenderTypeOptions)
            {
                return;
            }

            ApplyCollageRenderTypeComposerParamsToHostedModule();
        }

        private void CB_NanoBananaResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyNanoBananaComposerParamsToHostedModule();
        }

        private void CB_NanoBananaAspect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyNanoBananaComposerParamsToHostedModule();
        }

        private void CB_GptImage2Resolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyGptImage2ComposerParamsToHostedModule();
        }

        private void CB_GptImage2Quality_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyGptImage2ComposerParamsToHostedModule();
        }

        private void CB_GptImage2Aspect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyGptImage2ComposerParamsToHostedModule();
        }

        private void CB_StyleTransferConstraint_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyStyleTransferComposerParamsToHostedModule();
        }

        /// <summary>
        /// Besides pushing to the module, the cost text is recomputed because it depends on the
        /// duration.
        /// </summary>
        private void CB_Img2VideoDuration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyImg2VideoComposerParamsToHostedModule();
            RefreshImg2VideoSelectedCredit();
        }

        /// <summary>
        /// The same as the duration handler: the cost depends on the resolution too.
        /// </summary>
        private void CB_Img2VideoResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyImg2VideoComposerParamsToHostedModule();
            RefreshImg2VideoSelectedCredit();
        }

        private void CB_ObjectReplaceMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyObjectReplaceComposerParamsToHostedModule();
        }

        private void CB_ObjectReplaceResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyObjectReplaceComposerParamsToHostedModule();
        }

        private void CB_LayoutGenerationStyle_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ApplyLayoutComposerParamsToHostedModule();
        }

        private void CB_LayoutRenderPlanType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ApplyLayoutComposerParamsToHostedModule();
        }

        /// <summary>
        /// Accepts a drag only if it carries a file list and at least one file qualifies for the
        /// current skill. Other files in the drop are not checked here.
        /// </summary>
        private bool HasSupportedImageDrop(System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                return false;
            }

            string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            return files != null && files.Any(IsSupportedImageForCurrentSkill);
        }

        /// <summary>
        /// The base formats apply to every skill; remove-background skills also accept the extra
        /// formats.
        /// </summary>
        private bool IsSupportedImageForCurrentSkill(string imagePath)
        {
            return IsSupportedImageFile(imagePath)
                || (IsRemoveBackgroundSkill(CurrentSkill) && IsSupportedRemoveBackgroundImageFile(imagePath));
        }

        /// <summary>
        /// The file must exist, and its extension is lower-cased before comparison, so "photo.GIF"
        /// passes. A null or empty path returns false before any disk access.
        /// </summary>
        private static bool IsSupportedRemoveBackgroundImageFile(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !System.IO.File.Exists(imagePath))
            {
                return false;
            }

            string extension = System.IO.Path.GetExtension(imagePath).ToLowerInvariant();
            return extension == ".gif"
                || extension == ".bmp"
                || extension == ".avif";
        }

        /// <summary>
        /// Lower-casing makes "a.PNG" and "a.png" both pass. A missing file fails even with a valid
        /// extension.
        /// </summary>
        private static bool IsSupportedImageFile(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !System.IO.File.Exists(imagePath))
            {
                return false;
            }

            string extension = System.IO.Path.GetExtension(imagePath).ToLowerInvariant();
            return extension == ".jpg"
                || extension == ".jpeg"
                || extension == ".png"
                || extension == ".webp";
        }

        /// <summary>
        /// An exact comparison with "en-US"; any other culture name, including other English ones,
        /// counts as not English.
        /// </summary>
        private static bool IsEnglish()
        {
            return LanguageManager.CurrentLanguage == "en-US";
        }

        /// <summary>
        /// Clamps negatives to 0; a null skill or null MinImages also gives 0.
        /// </summary>
        private int GetCurrentMinImages()
        {
            return System.Math.Max(0, CurrentSkill?.MinImages ?? 0);
        }

        /// <summary>
        /// A null skill or null MaxImages defaults to 1, and a negative value clamps to 0, which
        /// would allow no images.
        /// </summary>
        private int GetCurrentMaxImages()
        {
            return System.Math.Max(0, CurrentSkill?.MaxImages ?? 1);
        }

        private void AddAttachmentItem(string imagePath)
        {
            SkillAttachmentItem item = new SkillAttachmentItem
            {
                FilePath = imagePath,
                FileName = System.IO.Path.GetFileName(imagePath)
            };
            AttachedImages.Add(item);
            // The returned task is not awaited, so this method returns before the preview exists.
            LoadAttachmentPreviewAsync(item);
        }

        /// <summary>
        /// Decodes the preview on a pool thread, then applies it on the UI thread and refreshes
        /// every view that shows attachments.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAttachmentPreviewAsync(SkillAttachmentItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.FilePath))
            {
                return;
            }

            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, so every UI
                // change below has to go through Dispatcher.InvokeAsync.
                System.Windows.Media.ImageSource preview = await System.Threading.Tasks.Task.Run(
                    () => ImageUtils.getImageSource(item.FilePath)).ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    // The item may have been removed or trimmed while decoding; its preview is
                    // then dropped.
                    if (!AttachedImages.Contains(item))
                    {
                        return;
                    }

                    item.PreviewImage = preview;
                    // The slot collections copy PreviewImage by position, so they have to be
                    // synced again once the preview arrives.
                    SyncStyleTransferSlotsFromAttachedImages();
                    SyncObjectReplaceSlotsFromAttachedImages();
                    RefreshLocalScreenRenderInputImage();
                    OnPropertyChanged(nameof(InteriorPrimaryImageSource));
                    OnPropertyChanged(nameof(InteriorReferenceImageSource));
                    ScheduleInteriorToolInputPresentationRefresh();
                });
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Skills attachment preview load failed: " + item.FilePath + "; " + ex.Message);
            }
        }

        /// <summary>
        /// Numbering is 1-based and positional: three items get "1", "2" and "3".
        /// </summary>
        private void ReindexAttachments()
        {
            for (int i = 0; i < AttachedImages.Count; i++)
            {
                AttachedImages[i].IndexText = (i + 1).ToString();
            }
        }

        /// <summary>
        /// Drops attachments from the end until the count fits the skill's maximum. With a maximum
        /// of 2 and four images, the items at indexes 3 and 2 are removed and the first two are
        /// kept.
        /// </summary>
        private void TrimAttachedImagesForCurrentSkill()
        {
            int maxImages = GetCurrentMaxImages();
            while (AttachedImages.Count > maxImages)
            {
                AttachedImages.RemoveAt(AttachedImages.Count - 1);
            }

            // After trimming, indexes, both slot sets and every dependent view are refreshed in
            // that order.
            ReindexAttachments();
            SyncStyleTransferSlotsFromAttachedImages();
            SyncObjectReplaceSlotsFromAttachedImages();
            NotifyAttachmentStateChanged();
        }

        /// <summary>
        /// Resets result state where an attachment change invalidates it, then raises change
        /// notifications for every binding that depends on the attachments.
        /// </summary>
        private void NotifyAttachmentStateChanged()
        {
            // For local screen render skills, any attachment change clears the submitted flag, the
            // continue-editing path and the previous result.
            if (IsLocalScreenRenderSkill(CurrentSkill))
            {
                hasSubmittedCurrentSkill = false;
                continueEditingResultPath = "";
                LocalScreenRenderResultImage = null;
            }
            else if (IsDefaultComparisonExampleSkill(CurrentSkill) && AttachedImages.Count == 0)
            {
                hasSubmittedCurrentSkill = false;
                continueEditingResultPath = "";
                if (IsMultiViewGeneratorSkill(CurrentSkill))
                {
                    ResetMultiViewComparisonSlider();
                }
            }

            RefreshLocalScreenRenderInputImage();

            OnPropertyChanged(nameof(AttachedImagesVisibility));
            OnPropertyChanged(nameof(ComposerImageStripVisibility));
            OnPropertyChanged(nameof(DefaultComposerImageStripVisibility));
            OnPropertyChanged(nameof(StyleTransferFixedSlotsVisibility));
            OnPropertyChanged(nameof(ComposerAddImageSlotVisibility));
            OnPropertyChanged(nameof(InteriorPrimaryImagePath));
            OnPropertyChanged(nameof(InteriorReferenceImagePath));
            OnPropertyChanged(nameof(InteriorPrimaryImageSource));
            OnPropertyChanged(nameof(InteriorReferenceImageSource));
            NotifyShellInputPreviewLayoutChanged();
            OnPropertyChanged(nameof(PromptEditorMinHeight));
            OnPropertyChanged(nameof(PromptEditorPadding));
            OnPropertyChanged(nameof(PromptPlaceholderMargin));
            OnPropertyChanged(nameof(ExampleStripVisibility));
            OnPropertyChanged(nameof(DxfExampleStripVisibility));
            OnPropertyChanged(nameof(EmptyStateVisibility));
            OnPropertyChanged(nameof(HostedContentVisibility));
            OnPropertyChanged(nameof(ShellInputPreviewVisibility));
            OnPropertyChanged(nameof(MultiViewInteractiveInputVisibility));
            RefreshMultiViewInteractiveInput();
            NotifyResultActionStateChanged();
            OnPropertyChanged(nameof(LocalScreenRenderResultVisibility));
            OnPropertyChanged(nameof(LocalScreenRenderInputVisibility));
            OnPropertyChanged(nameof(LocalScreenRenderExamplesVisibility));
            OnPropertyChanged(nameof(MultiViewGeneratorExamplesVisibility));
            OnPropertyChanged(nameof(DefaultComparisonExamplesVisibility));
            OnPropertyChanged(nameof(Img2VideoExampleVisibility));
            OnPropertyChanged(nameof(FaceToggleVisibility));
            OnPropertyChanged(nameof(ContinueEditingVisibility));
            OnPropertyChanged(nameof(CanRunCurrentSkill));
            // The preview surface refresh runs last, after all dependent properties have been
            // raised.
            SchedulePreviewSurfaceVisibilityRefresh();
        }
    }
}
