/*
 * Hosts a set of cloud-rendering sub-panels and switches between them. A service-type combo box
 * and an example gallery drive the choice: picking an example calls loadSubModule, which creates
 * each panel type once, caches it, makes it CurSubModule and runs onModuleChanged. Skill-supplied
 * settings (room type, style, render engine, collage render type, collage prompt, input images)
 * are kept in pending fields. They are pushed to the current panel at once and again whenever
 * another panel becomes current, so values set before a panel exists still reach it. Text in the
 * parent window's positive prompt box is cached per example when leaving it and restored on
 * return. doInit supplies the parent WindowRender, which several handlers use directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.IO;
using System.Data;
using AIDesktopTools.DataItems;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_CloudService.xaml 的交互逻辑
    /// </summary>
    public partial class WR_CloudService : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Fallback engine used by ApplySkillRenderEngine for any request other than "interior2.0",
        /// including null.
        /// </summary>
        private const string DefaultSkillRenderEngine = "interior_pro";
        /// <summary>
        /// Fallback used by ApplySkillCollageRenderType for any request other than "EffectFirst",
        /// including null.
        /// </summary>
        private const string DefaultSkillCollageRenderType = "StructFirst";
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The control is its own DataContext, so raising this with a literal property name
        /// refreshes the XAML bindings on that property.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private ObservableCollection<CloudServiceTypeItem> cloudServiceTypeItems = new ObservableCollection<CloudServiceTypeItem>();
        /// <summary>
        /// The setter raises a change only when a different collection instance is assigned, as
        /// RefreshCloudServiceTypeItems does; adding to or clearing the same instance relies on
        /// ObservableCollection's own notifications.
        /// </summary>
        public ObservableCollection<CloudServiceTypeItem> CloudServiceTypeItems
        {
            get { return cloudServiceTypeItems; }
            set
            {
                if (value != cloudServiceTypeItems)
                {
                    cloudServiceTypeItems = value;
                    OnPropertyChanged("CloudServiceTypeItems");
                }

            }
        }

        private ObservableCollection<CloudExampleItem> cloudExampleItems = new ObservableCollection<CloudExampleItem>();
        /// <summary>
        /// initCloudExamples clears and refills this same instance, while
        /// RefreshCloudExamplesForLanguage replaces it with a new one; the bound gallery follows
        /// both.
        /// </summary>
        public ObservableCollection<CloudExampleItem> CloudExampleItems
        {
            get { return cloudExampleItems; }
            set
            {
                if (cloudExampleItems != value)
                {
                    cloudExampleItems = value;
                    OnPropertyChanged("CloudExampleItems");
                }
            }
        }

        /// <summary>
        /// Gallery height, switched between 300 (expanded) and 150 (collapsed) by
        /// SP_ShowMore_Examples_MouseLeftButtonDown and setExamplesExpanded.
        /// </summary>
        private double cloudExampleHeight { get; set; } = 300;

        public double CloudExampleHeight
        {
            get { return cloudExampleHeight; }
            set
            {
                if (cloudExampleHeight != value)
                {
                    cloudExampleHeight = value;
                    OnPropertyChanged("CloudExampleHeight");
                }
            }

        }

        /// <summary>
        /// Maps four known example names to localized hint strings; for example, SuRender yields
        /// the "Skills_CollagePromptTemplate" text. Null, empty or any other name gives "", and
        /// GetDefaultPrompt then falls back to the window's default prompt.
        /// </summary>
        private string GetExampleDefaultPrompt(string exampleName)
        {
            if (string.IsNullOrEmpty(exampleName))
            {
                return "";
            }

            if (exampleName.Equals(CloudExampleMaps.MaoPi))
            {
                return Utils.LanguageManager.GetString("Cloud_RenovationPromptHint");
            }
            if (exampleName.Equals(CloudExampleMaps.TiKuai))
            {
                return Utils.LanguageManager.GetString("Cloud_TiKuaiPromptHint");
            }
            if (exampleName.Equals(CloudExampleMaps.Render3DDetailed))
            {
                return Utils.LanguageManager.GetString("Cloud_Render3DPromptHint");
            }
            if (exampleName.Equals(CloudExampleMaps.SuRender))
            {
                return Utils.LanguageManager.GetString("Skills_CollagePromptTemplate");
            }

            return "";
        }

        /// <summary>
        /// Assigned once in doInit; later doInit calls do not replace it.
        /// </summary>
        public WindowRender windowRender;
        public bool isFirstInit = true;
        public bool isExamplesShowMore = true;
        public bool isGening = false;
        public Action genCallback = null;

        /// <summary>
        /// Name of the selected service type, used as a fallback name when the combo box and
        /// curSelectedCloudServiceTypeItem give none.
        /// </summary>
        public string cloud_service_type = "";
        private string renderConfig;
        /// <summary>
        /// Per-example cache of the last prompt the user typed; SaveExamplePrompt stores only text
        /// that IsValidUserPrompt accepts, so hint or default text is never cached.
        /// </summary>
        private readonly Dictionary<string, string> examplePosPromptCache = new Dictionary<string, string>();
        public CloudExampleItem curCloudExampleItem;
        /// <summary>
        /// The pending fields keep the last skill request so onModuleChanged can apply it to a
        /// panel that becomes current later; an empty engine or render type means nothing was
        /// requested.
        /// </summary>
        private string pendingSkillRoomType = "";
        private string pendingSkillDesignStyle = "";
        /// <summary>
        /// Holds at most two existing paths: the first goes to the panel's constraint image, the
        /// second to its reference image.
        /// </summary>
        private List<string> pendingSkillInputImages = new List<string>();
        private bool pendingSkillInputPreview = true;
        private string pendingSkillRenderEngine = "";
        private string pendingSkillCollageRenderType = "";
        private string pendingCollageSkillPrompt = "";
        /// <summary>
        /// Separates "no collage prompt requested" from "an empty prompt requested", since the
        /// stored prompt itself may be "".
        /// </summary>
        private bool hasPendingCollageSkillPrompt = false;

        /// <summary>
        /// Typed references to each panel, set in loadSubModule when the panel is created and null
        /// until then; used for calls that only one panel type supports.
        /// </summary>
        private WR_CST_RoomSpaceDesign S_WR_CST_RoomSpaceDesign;
        private WR_CST_RSD_EmptyRoomNSoftDesign S_WR_CST_RSD_EmptyRoomNSoftDesign;
        private WR_CST_RSD_MaoPiAutoRender S_WR_CST_RSD_MaoPiAutoRender;
        private WR_CST_RSD_SuRender S_WR_CST_RSD_SuRender;
        private WR_CST_RSD_TiKuai S_WR_CST_RSD_TiKuai;
        private CloudServiceTypeItem curSelectedCloudServiceTypeItem;

        private UserControl curSubModule { get; set; } = null;
        /// <summary>
        /// The panel currently shown; the setter notifies bindings only when a different instance
        /// is assigned.
        /// </summary>
        public UserControl CurSubModule
        {
            get { return curSubModule; }
            set
            {
                if (curSubModule != value)
                {
                    curSubModule = value;
                    OnPropertyChanged("CurSubModule");
                }
            }
        }

        /// <summary>
        /// Writes the path into the current panel's non-public instance field "constraint_image" by
        /// reflection. Returns false when the path is empty, the file is missing, no panel is
        /// current, or the panel lacks that field. The preview uses the panel's own
        /// showUploadPreview(true) when present, otherwise the window's compare-before image.
        /// Returns true after the field is set, even with showPreview false.
        /// </summary>
        public bool ApplySkillInputImage(string imagePath, bool showPreview = true)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath) || CurSubModule == null)
            {
                return false;
            }

            var subModuleType = CurSubModule.GetType();
            var constraintImageField = subModuleType.GetField("constraint_image", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (constraintImageField == null)
            {
                return false;
            }

            constraintImageField.SetValue(CurSubModule, imagePath);

            var showUploadPreviewMethod = subModuleType.GetMethod("showUploadPreview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (showPreview && showUploadPreviewMethod != null)
            {
                showUploadPreviewMethod.Invoke(CurSubModule, new object[] { true });
            }
            else if (showPreview)
            {
                windowRender?.SetCompareBeforeImageFromPath(imagePath);
            }

            return true;
        }

        /// <summary>
        /// The first path must exist. Only existing files are kept, at most two, in order; for
        /// example [a, missing b, c] becomes [a, c], so c is the reference image. With no panel
        /// current it returns true and leaves the images for onModuleChanged.
        /// </summary>
        public bool ApplySkillInputImages(IList<string> imagePaths, bool showPreview = true)
        {
            if (imagePaths == null || imagePaths.Count == 0 || !File.Exists(imagePaths[0]))
            {
                return false;
            }

            pendingSkillInputImages = imagePaths.Where(File.Exists).Take(2).ToList();
            pendingSkillInputPreview = showPreview;
            return CurSubModule == null || ApplyPendingSkillInputImages();
        }

        /// <summary>
        /// Applies the first pending path as the constraint image. If the panel has a "ref_image"
        /// field, it then sets the second path, or "" so no earlier reference image stays. The
        /// pending list is not cleared here, so doGen and each module change apply it again.
        /// </summary>
        private bool ApplyPendingSkillInputImages()
        {
            if (pendingSkillInputImages.Count == 0 || !ApplySkillInputImage(pendingSkillInputImages[0], pendingSkillInputPreview))
            {
                return false;
            }

            var subModuleType = CurSubModule.GetType();
            var refImageField = subModuleType.GetField("ref_image", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (refImageField != null)
            {
                var refImagePath = pendingSkillInputImages.Count > 1 && File.Exists(pendingSkillInputImages[1]) ? pendingSkillInputImages[1] : "";
                refImageField.SetValue(CurSubModule, refImagePath);
                if (pendingSkillInputPreview)
                {
                    var showRefImgPreviewMethod = subModuleType.GetMethod("showRefImgPreview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    showRefImgPreviewMethod?.Invoke(CurSubModule, new object[] { !string.IsNullOrEmpty(refImagePath) });
                }
            }

            return true;
        }

        /// <summary>
        /// Empties the pending list and blanks both image fields on the current panel by
        /// reflection. The result is true if images were pending or if either field exists, even
        /// when it was already empty. Previews are not refreshed here.
        /// </summary>
        public bool ClearSkillInputImages()
        {
            bool hadPendingImages = pendingSkillInputImages.Count > 0;
            pendingSkillInputImages.Clear();

            if (CurSubModule == null)
            {
                return hadPendingImages;
            }

            bool changed = false;
            var subModuleType = CurSubModule.GetType();
            foreach (var fieldName in new[] { "constraint_image", "ref_image" })
            {
                var field = subModuleType.GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (field != null)
                {
                    field.SetValue(CurSubModule, "");
                    changed = true;
                }
            }
            return changed || hadPendingImages;
        }

        /// <summary>
        /// Null values become "". They are applied now and kept for onModuleChanged; only the
        /// MaoPiAutoRender and EmptyRoomNSoftDesign panels accept them.
        /// </summary>
        public void ApplyInteriorRedesignParameters(string roomType, string designStyle)
        {
            pendingSkillRoomType = roomType ?? "";
            pendingSkillDesignStyle = designStyle ?? "";
            ApplyPendingInteriorRedesignParameters();
        }

        private void ApplyPendingInteriorRedesignParameters()
        {
            if (CurSubModule is WR_CST_RSD_MaoPiAutoRender maoPiAutoRender)
            {
                maoPiAutoRender.ApplySkillSelections(pendingSkillRoomType, pendingSkillDesignStyle);
            }
            else if (CurSubModule is WR_CST_RSD_EmptyRoomNSoftDesign emptyRoomSoftDesign)
            {
                emptyRoomSoftDesign.ApplySkillSelections(pendingSkillRoomType, pendingSkillDesignStyle);
            }
        }

        /// <summary>
        /// Case-insensitive match: "Interior2.0" is stored as "interior2.0", and "foo" or null
        /// becomes interior_pro. The pending engine is therefore never empty after the first call.
        /// </summary>
        public void ApplySkillRenderEngine(string renderEngine)
        {
            pendingSkillRenderEngine = string.Equals(renderEngine, "interior2.0", StringComparison.OrdinalIgnoreCase)
                ? "interior2.0"
                : DefaultSkillRenderEngine;
            ApplyPendingSkillRenderEngine();
        }

        /// <summary>
        /// An empty value means no skill ever set an engine, so the panel keeps its own choice.
        /// Only the TiKuai and RoomSpaceDesign panels receive it, and TiKuai is tested first.
        /// </summary>
        private void ApplyPendingSkillRenderEngine()
        {
            if (string.IsNullOrEmpty(pendingSkillRenderEngine))
            {
                return;
            }

            if (CurSubModule is WR_CST_RSD_TiKuai tiKuai)
            {
                tiKuai.ApplySkillRenderEngine(pendingSkillRenderEngine);
            }
            else if (CurSubModule is WR_CST_RoomSpaceDesign roomSpaceDesign)
            {
                roomSpaceDesign.ApplySkillRenderEngine(pendingSkillRenderEngine);
            }
        }

        /// <summary>
        /// "effectfirst" in any case is stored as "EffectFirst"; anything else, including null,
        /// becomes StructFirst.
        /// </summary>
        public void ApplySkillCollageRenderType(string renderType)
        {
            pendingSkillCollageRenderType = string.Equals(renderType, "EffectFirst", StringComparison.OrdinalIgnoreCase)
                ? "EffectFirst"
                : DefaultSkillCollageRenderType;
            ApplyPendingSkillCollageRenderType();
        }

        /// <summary>
        /// Only the SuRender panel takes a collage render type; other current panels ignore the
        /// pending value until SuRender becomes current.
        /// </summary>
        private void ApplyPendingSkillCollageRenderType()
        {
            if (string.IsNullOrEmpty(pendingSkillCollageRenderType))
            {
                return;
            }

            if (CurSubModule is WR_CST_RSD_SuRender suRender)
            {
                suRender.ApplySkillRenderType(pendingSkillCollageRenderType);
            }
        }

        /// <summary>
        /// Null is stored as "", and the flag is set so even an empty prompt is pushed to the
        /// SuRender panel now and on later panel switches.
        /// </summary>
        public void ApplyCollageSkillPrompt(string prompt)
        {
            pendingCollageSkillPrompt = prompt ?? "";
            hasPendingCollageSkillPrompt = true;
            ApplyPendingCollageSkillPrompt();
        }

        private void ApplyPendingCollageSkillPrompt()
        {
            if (!hasPendingCollageSkillPrompt)
            {
                return;
            }

            if (CurSubModule is WR_CST_RSD_SuRender suRender)
            {
                suRender.ApplySkillPrompt(pendingCollageSkillPrompt);
            }
        }

        /// <summary>
        /// DataContext is set to the control itself so the XAML binds to its properties. The
        /// Unloaded handler drops the static language subscription.
        /// </summary>
        public WR_CloudService()
        {
            InitializeComponent();
            this.DataContext = this;
            this.Unloaded += UserControl_Unloaded;
        }

        /// <summary>
        /// Runs once. windowRender is assigned before initData because selecting the first service
        /// type there can raise the combo handler, which uses windowRender.
        /// </summary>
        public void doInit(WindowRender windowRender)
        {
            if (!isFirstInit)
            {
                return;
            }

            isFirstInit = false;

            this.windowRender = windowRender;

            initData();
            EnsureLanguageSubscription();
        }

        /// <summary>
        /// Re-entrancy guard for OnLanguageChanged. It also makes CB_CloudTypes_SelectionChanged
        /// ignore the selection changes the refresh itself causes.
        /// </summary>
        private bool isLanguageRefreshing;
        /// <summary>
        /// Tracks the static LanguageChanged subscription so doInit and UserControl_Loaded together
        /// subscribe only once.
        /// </summary>
        private bool languageSubscribed;


        /// <summary>
        /// Removes the handler from the static event when the control leaves the tree;
        /// UserControl_Loaded subscribes again if the control is reloaded.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (languageSubscribed)
            {
                Utils.LanguageManager.LanguageChanged -= OnLanguageChanged;
                languageSubscribed = false;
            }
        }

        /// <summary>
        /// The flag is set before the work is posted to the UI thread and cleared in the finally
        /// inside it, so change events arriving in the meantime are dropped. Service types are
        /// rebuilt first so the examples reload for the service that is still selected; tips and
        /// panel strings follow.
        /// </summary>
        private void OnLanguageChanged()
        {
            if (isLanguageRefreshing)
            {
                return;
            }

            isLanguageRefreshing = true;
            Utils.SysUtils.RunOnMain(() =>
            {
                try
                {
                    RefreshCloudServiceTypeItems();
                    RefreshCloudExamplesForLanguage();

                    var currentItem = CB_CloudTypes?.SelectedItem as CloudServiceTypeItem ?? curSelectedCloudServiceTypeItem;
                    if (currentItem != null)
                    {
                        windowRender?.SetCloudServiceTypeTips(currentItem);
                    }

                    RefreshSubModulesLanguage();
                }
                finally
                {
                    isLanguageRefreshing = false;
                }
            });
        }

        private void EnsureLanguageSubscription()
        {
            if (languageSubscribed)
            {
                return;
            }

            Utils.LanguageManager.LanguageChanged += OnLanguageChanged;
            languageSubscribed = true;
        }

        /// <summary>
        /// Rebuilds the list with newly localized items. The selection is carried over by Name
        /// because the new items are new instances, with the first item as the fallback. An empty
        /// or null source keeps the old list untouched.
        /// </summary>
        private void RefreshCloudServiceTypeItems()
        {
            var items = CloudServiceTypeItem.GetCloudServiceTypeItems();
            if (items == null || items.Count == 0)
            {
                return;
            }

            // The name to keep comes from, in order: the combo box selection, the stored item,
            // then cloud_service_type.
            string selectedName = (CB_CloudTypes?.SelectedItem as CloudServiceTypeItem)?.Name
                                  ?? curSelectedCloudServiceTypeItem?.Name
                                  ?? cloud_service_type;

            CloudServiceTypeItems = new ObservableCollection<CloudServiceTypeItem>(items);
            CloudServiceTypeItem selected = null;
            if (!string.IsNullOrEmpty(selectedName))
            {
                selected = CloudServiceTypeItems.FirstOrDefault(x => x.Name == selectedName);
            }
            if (selected == null && CloudServiceTypeItems.Count > 0)
            {
                selected = CloudServiceTypeItems[0];
            }

            if (CB_CloudTypes != null && selected != null)
            {
                CB_CloudTypes.SelectedItem = selected;
            }

            curSelectedCloudServiceTypeItem = selected ?? curSelectedCloudServiceTypeItem;
            if (selected != null)
            {
                cloud_service_type = selected.Name;
            }
        }

        /// <summary>
        /// The service name falls back from the stored item to cloud_service_type and then to
        /// "RoomSpaceDesign". Only the gallery list and its checked item are rebuilt by name;
        /// setCloudExampleChecked is not called, so the panel and prompt stay as they are.
        /// </summary>
        private void RefreshCloudExamplesForLanguage()
        {
            string serviceName = curSelectedCloudServiceTypeItem?.Name;
            if (string.IsNullOrEmpty(serviceName))
            {
                serviceName = cloud_service_type;
            }
            if (string.IsNullOrEmpty(serviceName))
            {
                serviceName = "RoomSpaceDesign";
            }

            var examples = CloudExampleMaps.getExamples(serviceName);
            if (examples == null || examples.Count == 0)
            {
                return;
            }

            // Captured before the list is replaced, since the old item instances are discarded.
            string selectedName = curCloudExampleItem?.Name;
            CloudExampleItems = new ObservableCollection<CloudExampleItem>(
                examples.Select(example => new CloudExampleItem(example["image"], example["title"], example["name"], example["score"]))
            );

            if (CloudExampleItems.Count == 0)
            {
                return;
            }

            CloudExampleItem selected = null;
            if (!string.IsNullOrEmpty(selectedName))
            {
                selected = CloudExampleItems.FirstOrDefault(x => x.Name == selectedName);
            }
            if (selected == null)
            {
                selected = CloudExampleItems[0];
            }

            // Marks the match checked against the new collection, or the first item when the old
            // name is gone.
            selected.setChecked(CloudExampleItems, true);
            curCloudExampleItem = selected;
        }

        /// <summary>
        /// Each reference stays null until its panel is first loaded, so only created panels are
        /// refreshed.
        /// </summary>
        private void RefreshSubModulesLanguage()
        {
            S_WR_CST_RoomSpaceDesign?.RefreshLanguage();
            S_WR_CST_RSD_EmptyRoomNSoftDesign?.RefreshLanguage();
            S_WR_CST_RSD_MaoPiAutoRender?.RefreshLanguage();
            S_WR_CST_RSD_SuRender?.RefreshLanguage();
            S_WR_CST_RSD_TiKuai?.RefreshLanguage();
        }

        /// <summary>
        /// Passes disposal to the RoomSpaceDesign panel if it has been created.
        /// </summary>
        public void Dispose()
        {
            S_WR_CST_RoomSpaceDesign?.Dispose();
        }

        //init 
        private void initData()
        {
            // Index 0 is read directly, so the service type list must have at least one item.
            // initCloudExamples is called without an item, so it loads the "RoomSpaceDesign"
            // examples whatever item 0's name is.
            CloudServiceTypeItems = new ObservableCollection<CloudServiceTypeItem>(CloudServiceTypeItem.GetCloudServiceTypeItems());
            cloud_service_type = CloudServiceTypeItems[0].Name;
            CB_CloudTypes.SelectedIndex = 0;
            this.initCloudExamples();

        }

        /// <summary>
        /// Maps a combo box name to its arrow image; only CB_CloudTypes is known, and other names
        /// give null, so the drop-down handlers do nothing.
        /// </summary>
        private Image getCBArrowImageElement(string cbName)
        {
            Image img = null;
            if (cbName.Equals(CB_CloudTypes.Name))
            {
                img = Img_CloudTypesArrow;
            }
            return img;
        }

        /// <summary>
        /// Shared by the drop-down open and close events; each flips the arrow image of the combo
        /// box that raised it.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            var name = ((ComboBox)sender).Name;
            var img = getCBArrowImageElement(name);
            if (img != null)
            {
                img.Source = Utils.ModuleUtils.GetArrowImageDownUp(true);
            }
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            var name = ((ComboBox)sender).Name;
            var img = getCBArrowImageElement(name);
            if (img != null)
            {
                img.Source = Utils.ModuleUtils.GetArrowImageDownUp(false);
            }
        }

        // init cloud examples 
        private void initCloudExamples(CloudServiceTypeItem _item = null)
        {
            // A null item or one with an empty Name falls back to "RoomSpaceDesign". The list is
            // refilled in place, and checking the first example through setCloudExampleChecked
            // also loads its panel and swaps the prompt.
            string _t = _item == null ? "" : _item.Name;
            _t = _t.Length == 0 ? "RoomSpaceDesign" : _t;

            var exampleItems = CloudExampleMaps.getExamples(_t);

            CloudExampleItems.Clear();

            for (int i = 0; i < exampleItems.Count; i++)
            {
                var example = exampleItems[i];
                var _e = new CloudExampleItem(example["image"], example["title"], example["name"], example["score"]);
                CloudExampleItems.Add(_e);
            }
            if (CloudExampleItems.Count > 0)
            {
                setCloudExampleChecked(CloudExampleItems[0]);
            }
        }

        /// <summary>
        /// Overwrites the file at the given path with ".ini" appended; for example "out/job1"
        /// writes "out/job1.ini".
        /// </summary>
        public void exportRenderConfig(string config_path)
        {
            File.WriteAllText(config_path + ".ini", renderConfig);
        }

        /// <summary>
        /// Pending skill images are written into the panel first, so its fields hold them when
        /// generation starts. The call then goes to the current panel by type. Any other case,
        /// including RoomSpaceDesign being current, goes to the cached RoomSpaceDesign panel if one
        /// exists. action is passed through unchanged.
        /// </summary>
        public void doGen(Action action = null)
        {
            if (pendingSkillInputImages.Count > 0)
            {
                ApplyPendingSkillInputImages();
            }

            if (CurSubModule is WR_CST_RSD_MaoPiAutoRender maoPiAutoRender)
            {
                maoPiAutoRender.doGen(action);
                return;
            }

            if (CurSubModule is WR_CST_RSD_EmptyRoomNSoftDesign emptyRoomSoftDesign)
            {
                emptyRoomSoftDesign.doGen(action);
                return;
            }

            if (CurSubModule is WR_CST_RSD_SuRender suRender)
            {
                suRender.doGen(action);
                return;
            }

            if (CurSubModule is WR_CST_RSD_TiKuai tiKuai)
            {
                tiKuai.doGen(action);
                return;
            }

            S_WR_CST_RoomSpaceDesign?.doGen(action);
        }

        //call parenet 
        public void incParentSimProgressVal()
        {
            // Starts the parent's sub-step counter over and advances its step count; Interlocked
            // keeps the step increment atomic.
            windowRender.sim_progress_sim_cur = 0;
            Interlocked.Increment(ref windowRender.sim_progress_step_cur);
        }

        public void startSimProgress()
        {
        }

        //Cloud examples
        private void Img_CloudExampleItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each gallery image's DataContext is its CloudExampleItem from the item template;
            // other senders are ignored.
            Image img = sender as Image;
            if (img == null)
                return;

            CloudExampleItem item = img.DataContext as CloudExampleItem;
            if (item == null)
                return;

            setCloudExampleChecked(item);


        }

        /// <summary>
        /// Finds the first item with that exact name; an unknown name changes nothing.
        /// </summary>
        public void setCloudExampleChecked(string name)
        {
            CloudExampleItem tmp = null;
            foreach (var item in CloudExampleItems)
            {
                if (item.Name.Equals(name))
                {
                    tmp = item;
                    break;
                }

            }

            if (tmp != null)
            {
                setCloudExampleChecked(tmp);
            }
        }

        /// <summary>
        /// Saves the outgoing example's prompt before the check moves, and records the scroll
        /// offset because loading a panel changes the content height. The panel is chosen by
        /// example name first; RoomSpaceDesign is used only as the service fallback. Afterwards the
        /// new example's prompt is restored, the pending collage prompt is pushed, and the scroll
        /// position is put back.
        /// </summary>
        public void setCloudExampleChecked(CloudExampleItem cloudExampleItem)
        {
            var previousExampleName = curCloudExampleItem?.Name;
            SaveExamplePrompt(previousExampleName);
            double? scrollOffset = SV_Content == null ? (double?)null : SV_Content.VerticalOffset;
            cloudExampleItem.setChecked(CloudExampleItems, true);
            curCloudExampleItem = cloudExampleItem;

            var cloudService = CB_CloudTypes?.SelectedItem as CloudServiceTypeItem;
            if (cloudService == null)
            {
                // With no service selected, the first one is selected; if there is still none, the
                // method stops after marking the item, and the panel and prompt stay unchanged.
                if (CB_CloudTypes != null && CB_CloudTypes.SelectedIndex < 0 && CB_CloudTypes.Items.Count > 0)
                {
                    CB_CloudTypes.SelectedIndex = 0;
                    cloudService = CB_CloudTypes.SelectedItem as CloudServiceTypeItem;
                }
                if (cloudService == null)
                {
                    return;
                }
            }

            // The EmptyRoomNSoftDesign and MaoPi examples share the same panel.
            if (curCloudExampleItem.Name.Equals(CloudExampleMaps.EmptyRoomNSoftDesign)
                || curCloudExampleItem.Name.Equals(CloudExampleMaps.MaoPi))
            {
                loadSubModule(typeof(WR_CST_RSD_EmptyRoomNSoftDesign).Name);
                S_WR_CST_RSD_EmptyRoomNSoftDesign?.OnCloudExampleItem_MouseDownEvent();
            }
            else if (curCloudExampleItem.Name.Equals(CloudExampleMaps.MaoPiAutoRender))
            {
                loadSubModule(typeof(WR_CST_RSD_MaoPiAutoRender).Name);
                S_WR_CST_RSD_MaoPiAutoRender?.OnCloudExampleItem_MouseDownEvent();
            }
            else if (curCloudExampleItem.Name.Equals(CloudExampleMaps.SuRender))
            {
                loadSubModule(typeof(WR_CST_RSD_SuRender).Name);
                S_WR_CST_RSD_SuRender?.OnCloudExampleItem_MouseDownEvent();
            }
            else if (curCloudExampleItem.Name.Equals(CloudExampleMaps.TiKuai))
            {
                loadSubModule(typeof(WR_CST_RSD_TiKuai).Name);
                S_WR_CST_RSD_TiKuai?.OnCloudExampleItem_MouseDownEvent();
            }
            else if (cloudService.Name.Equals("RoomSpaceDesign"))
            {
                loadSubModule(typeof(WR_CST_RoomSpaceDesign).Name);
                S_WR_CST_RoomSpaceDesign.OnCloudExampleItem_MouseDownEvent();
            }

            RestoreExamplePrompt(curCloudExampleItem?.Name);
            ApplyPendingCollageSkillPrompt();
            RestoreScrollOffset(scrollOffset);
        }

        /// <summary>
        /// Text that IsValidUserPrompt rejects, such as a shown hint, is not stored, and any
        /// earlier cached prompt for that example stays in place.
        /// </summary>
        private void SaveExamplePrompt(string exampleName)
        {
            if (string.IsNullOrEmpty(exampleName) || windowRender?.TB_PosText == null)
            {
                return;
            }

            string currentPrompt = windowRender.TB_PosText.Text ?? string.Empty;
            if (!IsValidUserPrompt(currentPrompt, exampleName))
            {
                return;
            }

            examplePosPromptCache[exampleName] = currentPrompt;
        }

        /// <summary>
        /// A cached prompt is checked again before use, since the hint strings are localized and
        /// can change after a language switch; otherwise the example's default is shown.
        /// </summary>
        private void RestoreExamplePrompt(string exampleName)
        {
            if (string.IsNullOrEmpty(exampleName) || windowRender?.TB_PosText == null)
            {
                return;
            }

            if (examplePosPromptCache.TryGetValue(exampleName, out var cachedPrompt)
                && IsValidUserPrompt(cachedPrompt, exampleName))
            {
                windowRender.TB_PosText.Text = cachedPrompt;
                return;
            }

            var defaultPrompt = GetDefaultPrompt(exampleName);
            windowRender.TB_PosText.Text = defaultPrompt;
        }

        /// <summary>
        /// With clearCache false the cached entry survives, so switching back to the example later
        /// still restores the user's text. With no current example the window default is used.
        /// </summary>
        public void ResetPromptToDefaultForCurrentExample(bool clearCache = true)
        {
            string exampleName = curCloudExampleItem?.Name;
            if (clearCache && !string.IsNullOrEmpty(exampleName))
            {
                examplePosPromptCache.Remove(exampleName);
            }

            string defaultPrompt = GetDefaultPrompt(exampleName);
            if (windowRender?.TB_PosText != null)
            {
                windowRender.TB_PosText.Text = defaultPrompt;
            }
        }

        /// <summary>
        /// Rejects blank text, built-in text-to-image prompts, the window default, the listed
        /// localized hints and this example's own default. It compares the trimmed text exactly and
        /// case-sensitively; for example "  hint " is rejected when "hint" is one of the hints.
        /// </summary>
        private bool IsValidUserPrompt(string text, string exampleName = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var trimmed = text.Trim();
            if (WindowRender.IsBuiltInTextToImagePrompt(trimmed))
            {
                return false;
            }

            string[] invalidPrompts =
            {
                windowRender?.defaultPosPrompt ?? string.Empty,
                Utils.LanguageManager.GetString("Cloud_Render3DPromptHint"),
                Utils.LanguageManager.GetString("Cloud_EnterPromptHint"),
                Utils.LanguageManager.GetString("Cloud_EnterContentHint"),
                Utils.LanguageManager.GetString("Cloud_RenovationPromptHint"),
                Utils.LanguageManager.GetString("Cloud_TiKuaiPromptHint")
            };

            foreach (var item in invalidPrompts)
            {
                if (!string.IsNullOrEmpty(item) && trimmed.Equals(item))
                {
                    return false;
                }
            }

            string exampleDefault = GetDefaultPrompt(exampleName);
            if (!string.IsNullOrEmpty(exampleDefault) && trimmed.Equals(exampleDefault))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fallback chain: the example's own default when it has one, otherwise the window's
        /// default prompt, otherwise "".
        /// </summary>
        private string GetDefaultPrompt(string exampleName)
        {
            if (string.IsNullOrEmpty(exampleName))
            {
                return windowRender?.defaultPosPrompt ?? string.Empty;
            }

            var exampleDefault = GetExampleDefaultPrompt(exampleName);
            if (!string.IsNullOrEmpty(exampleDefault))
            {
                return exampleDefault;
            }

            return windowRender?.defaultPosPrompt ?? string.Empty;
        }

        /// <summary>
        /// Negative offsets are clamped to 0. The scroll is posted at Loaded priority so it runs
        /// after the layout pass for the newly loaded panel.
        /// </summary>
        private void RestoreScrollOffset(double? offset)
        {
            if (!offset.HasValue || SV_Content == null)
            {
                return;
            }

            double targetOffset = Math.Max(0, offset.Value);
            SV_Content.Dispatcher.BeginInvoke(new Action(() =>
            {
                SV_Content.ScrollToVerticalOffset(targetOffset);
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Toggles between 300 with an up arrow and 150 with a down arrow, the same two states
        /// setExamplesExpanded sets.
        /// </summary>
        private void SP_ShowMore_Examples_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isExamplesShowMore)
            {
                isExamplesShowMore = false;
                CloudExampleHeight = 150;
                Img_ShowExamplesMoreIcon.Source = Utils.ThemeUtils.getBitmapImage("thin_arrow_down_595959");
            }
            else
            {
                CloudExampleHeight = 300;
                isExamplesShowMore = true;
                Img_ShowExamplesMoreIcon.Source = Utils.ThemeUtils.getBitmapImage("thin_arrow_up_595959");
            }
        }

        /// <summary>
        /// Enables or disables both prompt boxes; preserveText stops after that. Otherwise the text
        /// is replaced only when it is empty or one of the known placeholders, so typed text
        /// survives. For example, with the window default showing and placeholder "X", the box
        /// becomes "X". An empty placeholder means the window default.
        /// </summary>
        public void enablePromotInput(bool isEnable, string placePosHolder = "", bool preserveText = false)
        {
            windowRender.TB_NegText.IsEnabled = isEnable;
            windowRender.TB_PosText.IsEnabled = isEnable;
            if (preserveText)
            {
                return;
            }

            var curText = windowRender.TB_PosText.Text ?? "";
            if (placePosHolder.Length == 0)
            {
                placePosHolder = windowRender.defaultPosPrompt;
            }

            if (curText.Length == 0 || curText.Equals(windowRender.defaultPosPrompt) || curText.Equals(placePosHolder)
                || curText.Equals(Utils.LanguageManager.GetString("Cloud_Render3DPromptHint")))
            {
                windowRender.TB_PosText.Text = placePosHolder;
            }
        }

        /// <summary>
        /// Hides the cloud render view in the parent window.
        /// </summary>
        private void Img_BackSelectPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            windowRender.ShowAICloudRender(false);
        }

        /// <summary>
        /// On each load, resubscribes to language changes and resets to the RoomSpaceDesign service
        /// with the Render3DDetailed example. If no panel is current afterwards and the service is
        /// RoomSpaceDesign or unset, that panel is loaded. The preview layout is "cloud" when cloud
        /// images exist, otherwise "default".
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureLanguageSubscription();
            if (CB_CloudTypes.SelectedIndex < 0)
            {
                CB_CloudTypes.SelectedIndex = 0;
            }

            ResetToDefaultRender3DDetailed();
            if (CurSubModule != null)
            {
                if (curSelectedCloudServiceTypeItem == null || curSelectedCloudServiceTypeItem.Name.Equals("RoomSpaceDesign"))
                {
                    setExamplesExpanded(true);
                }
                else
                {
                    setExamplesExpanded(false);
                }
            }
            else if (curSelectedCloudServiceTypeItem == null || curSelectedCloudServiceTypeItem.Name.Equals("RoomSpaceDesign"))
            {
                loadSubModule(typeof(WR_CST_RoomSpaceDesign).Name);
                setExamplesExpanded(true);
            }

            if (windowRender == null)
            {
                return;
            }

            if (windowRender.CloudGenImages.Count > 0)
            {
                windowRender.switchImgPreviewLayout("cloud");
            }
            else
            {
                windowRender.switchImgPreviewLayout("default");
            }
        }

        /// <summary>
        /// Selection changes caused by a language refresh are ignored. A FromArch item hands over
        /// to another component in the parent window and leaves this control's state unchanged.
        /// Otherwise the gallery reloads, which checks its first example and loads that panel, and
        /// the gallery is expanded only for RoomSpaceDesign.
        /// </summary>
        private void CB_CloudTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isLanguageRefreshing)
            {
                return;
            }

            var combo = sender as ComboBox;
            var item = combo?.SelectedItem as CloudServiceTypeItem;
            if (item == null)
            {
                return;
            }

            if (item.FromArch)
            {
                windowRender.curSelectedCloudService = "WR_CloudService_Arch";
                windowRender.loadComponent("WR_CloudService_Arch");
                windowRender.switchOpLayout(4);
                return;
            }

            curSelectedCloudServiceTypeItem = item;

            initCloudExamples(item);

            windowRender.SetCloudServiceTypeTips(item);
            cloud_service_type = item.Name;
            if (item.Name.Equals("RoomSpaceDesign"))
            {
                setExamplesExpanded(true);
            }
            else
            {
                setExamplesExpanded(false);
            }
        }

        /// <summary>
        /// SelectedItem is assigned only when it differs. initCloudExamples is also called
        /// directly, because no SelectionChanged event fires when the item is already selected. If
        /// Render3DDetailed is not in the gallery, the first example stays checked.
        /// </summary>
        public void ResetToDefaultRender3DDetailed(bool selectExample = true)
        {
            var defaultItem = CloudServiceTypeItems.FirstOrDefault(x => x.Name.Equals("RoomSpaceDesign"));
            if (defaultItem != null)
            {
                if (CB_CloudTypes.SelectedItem != defaultItem)
                {
                    CB_CloudTypes.SelectedItem = defaultItem;
                }

                curSelectedCloudServiceTypeItem = defaultItem;
                initCloudExamples(defaultItem);
            }

            if (selectExample)
            {
                setCloudExampleChecked(CloudExampleMaps.Render3DDetailed);
            }
        }

        /// <summary>
        /// Sets the same height, flag and arrow icon as one step of the show-more toggle.
        /// </summary>
        private void setExamplesExpanded(bool expanded)
        {
            if (expanded)
            {
                CloudExampleHeight = 300;
                isExamplesShowMore = true;
                Img_ShowExamplesMoreIcon.Source = Utils.ThemeUtils.getBitmapImage("thin_arrow_up_595959");
            }
            else
            {
                CloudExampleHeight = 150;
                isExamplesShowMore = false;
                Img_ShowExamplesMoreIcon.Source = Utils.ThemeUtils.getBitmapImage("thin_arrow_down_595959");
            }
        }



        /// <summary>
        /// Opens the tutorial address from the configuration in the browser.
        /// </summary>
        private void TBL_Run_Tutorial_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Utils.ProcessUtils.OpenBrowser(Utils.Config.get().TutorialUrl);
        }

        #region moduleCloudService
        /// <summary>
        /// Panel cache keyed by type name. RoomSpaceDesign is also stored under "RoomSpaceDesign",
        /// so both keys return the same instance and each panel is created only once.
        /// </summary>
        private Dictionary<string, UserControl> subModules = new Dictionary<string, UserControl>();

        /// <summary>
        /// A cached panel is made current again and onModuleChanged runs again, so its doInit
        /// repeats on every activation. An unknown name leaves CurSubModule unchanged.
        /// </summary>
        public void loadSubModule(string subModuleName)
        {
            if (string.IsNullOrEmpty(subModuleName))
            {
                return;
            }

            if (subModules.ContainsKey(subModuleName))
            {
                CurSubModule = subModules[subModuleName];
                onModuleChanged();
                return;
            }

            UserControl newModule = null;

            if (subModuleName.Equals(typeof(WR_CST_RoomSpaceDesign).Name) || subModuleName.Equals("RoomSpaceDesign"))
            {
                var newModuleInner = new WR_CST_RoomSpaceDesign();
                subModules[typeof(WR_CST_RoomSpaceDesign).Name] = newModuleInner;
                subModules["RoomSpaceDesign"] = newModuleInner;
                S_WR_CST_RoomSpaceDesign = newModuleInner;
                newModule = newModuleInner;
            }
            else if (subModuleName.Equals(typeof(WR_CST_RSD_EmptyRoomNSoftDesign).Name))
            {
                var newModuleInner = new WR_CST_RSD_EmptyRoomNSoftDesign();
                subModules[subModuleName] = newModuleInner;
                S_WR_CST_RSD_EmptyRoomNSoftDesign = newModuleInner;
                newModule = newModuleInner;
            }
            else if (subModuleName.Equals(typeof(WR_CST_RSD_MaoPiAutoRender).Name))
            {
                var newModuleInner = new WR_CST_RSD_MaoPiAutoRender();
                subModules[subModuleName] = newModuleInner;
                S_WR_CST_RSD_MaoPiAutoRender = newModuleInner;
                newModule = newModuleInner;
            }
            else if (subModuleName.Equals(typeof(WR_CST_RSD_SuRender).Name))
            {
                var newModuleInner = new WR_CST_RSD_SuRender();
                subModules[subModuleName] = newModuleInner;
                S_WR_CST_RSD_SuRender = newModuleInner;
                newModule = newModuleInner;
            }
            else if (subModuleName.Equals(typeof(WR_CST_RSD_TiKuai).Name))
            {
                var newModuleInner = new WR_CST_RSD_TiKuai();
                subModules[subModuleName] = newModuleInner;
                S_WR_CST_RSD_TiKuai = newModuleInner;
                newModule = newModuleInner;
            }

            if (newModule != null)
            {
                CurSubModule = newModule;
                onModuleChanged();
            }


        }

        /// <summary>
        /// Calls doInit on the current panel with this control as its parent. It then applies the
        /// pending skill values in a fixed order: room and style, engine, collage render type,
        /// collage prompt, then images. Each step ignores panel types that do not take that value.
        /// </summary>
        private void onModuleChanged()
        {
            if (CurSubModule is WR_CST_RoomSpaceDesign roomSpaceVal)
            {
                roomSpaceVal.doInit(this);
            }
            else if (CurSubModule is WR_CST_RSD_EmptyRoomNSoftDesign emptyRoomSoftDesignVal)
            {
                emptyRoomSoftDesignVal.doInit(this);
            }
            else if (CurSubModule is WR_CST_RSD_MaoPiAutoRender maoPiAutoRenderVal)
            {
                maoPiAutoRenderVal.doInit(this);
            }
            else if (CurSubModule is WR_CST_RSD_SuRender suRenderVal)
            {
                suRenderVal.doInit(this);
            }
            else if (CurSubModule is WR_CST_RSD_TiKuai tiKuaiVal)
            {
                tiKuaiVal.doInit(this);
            }

            ApplyPendingInteriorRedesignParameters();
            ApplyPendingSkillRenderEngine();
            ApplyPendingSkillCollageRenderType();
            ApplyPendingCollageSkillPrompt();
            ApplyPendingSkillInputImages();
        }

        #endregion
    }
}
