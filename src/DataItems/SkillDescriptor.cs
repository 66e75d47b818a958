/*
 * Defines the bindable items behind a skill picker and its input panels. These are skill
 * descriptors grouped into categories, example and before/after comparison entries, overview
 * cards, redesign-mode choices, and attachment entries and slots for images the user supplies.
 * Only some properties raise PropertyChanged, and each only on a real change, so changes to the
 * other properties after binding do not refresh the UI. SkillDescriptor also supplies default
 * minimum and maximum image counts per SkillInputMode, with a per-action override for the maximum.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// One example entry for a skill. The read-only properties below are recomputed on each read
    /// from the stored paths and the placeholder flag, and nothing here raises change
    /// notifications.
    /// </summary>
    public class SkillExample
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string ImagePath { get; set; }
        public string PreviewImagePath { get; set; }
        public string DxfPath { get; set; }
        public string ReferenceImagePath { get; set; }
        public string Prompt { get; set; }
        public bool IsPlaceholder { get; set; }

        public bool IsEnabled => !IsPlaceholder;
        /// <summary>
        /// Falls back to ImagePath when PreviewImagePath is null or empty, so HasImagePreview is
        /// false only when both are empty.
        /// </summary>
        public string DisplayImagePath => string.IsNullOrEmpty(PreviewImagePath) ? ImagePath : PreviewImagePath;
        public bool HasImagePreview => !string.IsNullOrEmpty(DisplayImagePath);
        /// <summary>
        /// Yields just the file name: a DxfPath ending in \plans\room.dxf gives room.dxf, and a
        /// null or empty path gives an empty string rather than null.
        /// </summary>
        public string DxfFileName => string.IsNullOrEmpty(DxfPath) ? "" : Path.GetFileName(DxfPath);
    }

    public class SkillComparisonExample
    {
        public string Title { get; set; }
        public string BeforeImagePath { get; set; }
        public string AfterImagePath { get; set; }
    }

    /// <summary>
    /// Only IsSelected notifies, so later changes to the titles or image paths are not pushed to
    /// bindings.
    /// </summary>
    public class InteriorRedesignModeItem : INotifyPropertyChanged
    {
        public string Action { get; set; }
        public string Title { get; set; }
        public string SourceTitle { get; set; }
        public string BeforeImagePath { get; set; }
        public string AfterImagePath { get; set; }

        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set { if (isSelected != value) { isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class SkillOverviewItem
    {
        public SkillDescriptor Skill { get; set; }
        public string Title { get; set; }
        public string PreviewImagePath { get; set; }
    }

    /// <summary>
    /// IndexText and PreviewImage notify on change; FilePath and FileName do not.
    /// </summary>
    public class SkillAttachmentItem : INotifyPropertyChanged
    {
        private string indexText;
        private System.Windows.Media.ImageSource previewImage;

        public string IndexText { get => indexText; set { if (indexText != value) { indexText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IndexText))); } } }

        public string FilePath { get; set; }
        public string FileName { get; set; }

        public System.Windows.Media.ImageSource PreviewImage
        {
            get => previewImage;
            set { if (previewImage != value) { previewImage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewImage))); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Input slot identified by SlotIndex. HasImage is derived from FilePath, so FilePath's setter
    /// raises both notifications itself.
    /// </summary>
    public class SkillAttachmentSlotItem : INotifyPropertyChanged
    {
        private string filePath = "";
        private string indexText;
        private string roleText;
        private System.Windows.Media.ImageSource previewImage;

        public int SlotIndex { get; set; }

        public string FilePath
        {
            get => filePath;
            set
            {
                // The comparison uses the raw value, so assigning null to an empty slot still runs
                // the body, stores an empty string and clears the preview again.
                if (filePath != value)
                {
                    filePath = value ?? "";
                    // A preview left here would belong to the previous file, so it is dropped and
                    // must be set again for the new path; this raises PreviewImage's own
                    // notification when a preview existed.
                    PreviewImage = null;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilePath)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasImage)));
                }
            }
        }

        public System.Windows.Media.ImageSource PreviewImage
        {
            get => previewImage;
            set { if (previewImage != value) { previewImage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewImage))); } }
        }

        public string IndexText
        {
            get => indexText;
            set { if (indexText != value) { indexText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IndexText))); } }
        }

        public string RoleText
        {
            get => roleText;
            set { if (roleText != value) { roleText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RoleText))); } }
        }

        public bool HasImage => !string.IsNullOrEmpty(FilePath);

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Describes one skill. Title, ShortTitle, CreditText and IsSelected notify on change, while
    /// the configuration flags, image limits and examples are plain properties with no
    /// notification.
    /// </summary>
    public class SkillDescriptor : INotifyPropertyChanged
    {
        private bool isSelected;
        private string title;
        private string shortTitle;
        private string creditText;

        public string Action { get; set; }
        public string Title
        {
            get => title;
            set { if (title != value) { title = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title))); } }
        }
        public string ShortTitle
        {
            get => shortTitle;
            set { if (shortTitle != value) { shortTitle = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShortTitle))); } }
        }
        public string CreditText
        {
            get => creditText;
            set { if (creditText != value) { creditText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CreditText))); } }
        }
        public string PreviewImagePath { get; set; }
        public string Category { get; set; }
        public string IconData { get; set; }
        public List<SkillExample> Examples { get; set; } = new List<SkillExample>();
        public bool ShowExamplePlaceholders { get; set; } = true;
        public bool SupportsPrompt { get; set; } = true;
        public SkillInputMode InputMode { get; set; }
        public SkillOutputKind OutputKind { get; set; }
        /// <summary>
        /// No link to InputMode is enforced here; GetDefaultMinImages and GetDefaultMaxImages
        /// provide values that a caller can assign.
        /// </summary>
        public int MinImages { get; set; }
        public int MaxImages { get; set; }
        public bool PromptRequired { get; set; }
        public bool HostedInShell { get; set; } = true;
        public bool HasParameterDrawer { get; set; }
        public bool RequiresFullVersion { get; set; }
        public bool OpensDesignToolset { get; set; }
        public bool IsNavigationEntry { get; set; }
        public string DesignToolsetMode { get; set; }
        public bool Interactive { get; set; }

        public bool IsSelected
        {
            get => isSelected;
            set { if (isSelected != value) { isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
        }

        /// <summary>
        /// Every mode not named in the switch falls to 1, so a SkillInputMode value without its own
        /// case requires one image.
        /// </summary>
        public static int GetDefaultMinImages(SkillInputMode inputMode)
        {
            switch (inputMode)
            {
                case SkillInputMode.PromptFirst:
                case SkillInputMode.CaptureFirst:
                    return 0;
                case SkillInputMode.ReferencePair:
                    return 2;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Taken together with GetDefaultMinImages, CaptureFirst allows 0 to 1 images,
        /// ReferencePair exactly 2, PromptFirst none, and unnamed modes exactly 1.
        /// </summary>
        public static int GetDefaultMaxImages(SkillInputMode inputMode)
        {
            switch (inputMode)
            {
                case SkillInputMode.PromptFirst:
                    return 0;
                case SkillInputMode.CaptureFirst:
                    return 1;
                case SkillInputMode.ReferencePair:
                    return 2;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// The action name takes priority over the mode. Comparisons ignore case, so a lower-case
        /// spelling still matches, and a null or unmatched action falls back to the mode-only
        /// overload. For example, an action from the second group with ReferencePair gives 2, while
        /// one from the first group with PromptFirst gives 4, although the mode alone would give 0.
        /// </summary>
        public static int GetDefaultMaxImages(string action, SkillInputMode inputMode)
        {
            if (string.Equals(action, "NanoBananaPro", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "NanoBanana", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "GptImage2", System.StringComparison.OrdinalIgnoreCase))
            {
                return 4;
            }

            if (string.Equals(action, "MaoPiAutoRender", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "EmptyRoomNSoftDesign", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "MaoPi", System.StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return GetDefaultMaxImages(inputMode);
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class SkillCategory : INotifyPropertyChanged
    {
        private string title;
        public string Title
        {
            get => title;
            set { if (title != value) { title = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasTitle))); } }
        }
        /// <summary>
        /// Whitespace-only titles count as missing, and the Title setter raises HasTitle too
        /// because this value is computed from it.
        /// </summary>
        public bool HasTitle => !string.IsNullOrWhiteSpace(Title);
        /// <summary>
        /// Plain list, so adding or removing descriptors raises no collection notification.
        /// </summary>
        public List<SkillDescriptor> Items { get; set; } = new List<SkillDescriptor>();
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Only IsEnabled notifies; SkillId, DisplayName and Description are plain properties.
    /// </summary>
    public class SkillViewModel : INotifyPropertyChanged
    {
        public string SkillId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";

        private bool isEnabled = true;
        public bool IsEnabled
        {
            get => isEnabled;
            set { if (isEnabled != value) { isEnabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled))); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
