/*
 * Holds the data bound to one chat message and to each file attached to it. AgentAttachmentItem
 * describes a cached file and derives its badge, label, status line and reader-tool name from Kind
 * and Extension. It round-trips to JSON through ToJson and FromJson, and the list helpers drop
 * Unsupported items in both directions. AIAChatMsgItem raises PropertyChanged for its bound
 * properties and, by hand, for the Visibility values derived from them. UpdateData fills the
 * avatar, title and panel visibility from ChatRole, so ChatRole must be set before it is called.
 */
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// Plain record for one score entry; it raises no change notifications, so edits made after
    /// binding do not refresh a view.
    /// </summary>
    public sealed class ScoreConsumptionData
    {
        public string Title { get; set; } = string.Empty;
        public string DateText { get; set; } = string.Empty;
        /// <summary>
        /// Score and ScoreText are set independently; nothing in this class derives one from the
        /// other.
        /// </summary>
        public int Score { get; set; }
        public string ScoreText { get; set; } = string.Empty;
    }

    /// <summary>
    /// Kind decides most of the derived text. A new item starts as Unsupported, and SerializeList
    /// and DeserializeList skip Unsupported items, so an item needs a real Kind before it is saved.
    /// </summary>
    public class AgentAttachmentItem
    {
        /// <summary>
        /// Defaults to a fresh GUID in "N" format (32 hex digits, no hyphens); FromJson replaces it
        /// with the stored id when one is present.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string OriginalName { get; set; } = "";
        public string CachePath { get; set; } = "";
        /// <summary>
        /// Compared case-insensitively including the leading dot (".md", ".csv"), so the dot must
        /// be stored for the badge, label and tool choices to match.
        /// </summary>
        public string Extension { get; set; } = "";
        public AgentAttachmentKind Kind { get; set; } = AgentAttachmentKind.Unsupported;
        public long SizeBytes { get; set; }
        public string DisplaySize { get; set; } = "";
        /// <summary>
        /// Local time at construction; ToJson writes it in the round-trip "o" format.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// While true, SecondaryText shows only the loading text instead of type and size.
        /// </summary>
        public bool IsPending { get; set; }
        /// <summary>用于预览的图片源（WPF ImageSource）</summary>
        public ImageSource? Thumbnail { get; set; }

        /// <summary>
        /// Alias of CachePath; a null assignment is stored as an empty string so CachePath stays
        /// non-null.
        /// </summary>
        public string FilePath
        {
            get { return CachePath; }
            set { CachePath = value ?? ""; }
        }

        /// <summary>
        /// Alias of OriginalName with the same null-to-empty rule.
        /// </summary>
        public string FileName
        {
            get { return OriginalName; }
            set { OriginalName = value ?? ""; }
        }

        public bool IsImage
        {
            get { return Kind == AgentAttachmentKind.Image; }
        }

        // UI Visibility helpers
        public Visibility ImagePreviewVisibility => IsImage ? Visibility.Visible : Visibility.Collapsed;
        public Visibility FileIconVisibility => IsImage ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Short tag chosen from Kind, with Text and Spreadsheet also checking Extension:
        /// Spreadsheet with ".CSV" gives "CSV", with ".xlsx" gives "XLS". Any other Kind, including
        /// Unsupported, gives "FILE".
        /// </summary>
        public string TypeBadge
        {
            get
            {
                switch (Kind)
                {
                    case AgentAttachmentKind.Image:
                        return "IMG";
                    case AgentAttachmentKind.Text:
                        return Extension.Equals(".md", StringComparison.OrdinalIgnoreCase) ? "MD" : "TXT";
                    case AgentAttachmentKind.Word:
                        return "DOC";
                    case AgentAttachmentKind.Pdf:
                        return "PDF";
                    case AgentAttachmentKind.PowerPoint:
                        return "PPT";
                    case AgentAttachmentKind.Spreadsheet:
                        return Extension.Equals(".csv", StringComparison.OrdinalIgnoreCase) ? "CSV" : "XLS";
                    default:
                        return "FILE";
                }
            }
        }

        /// <summary>
        /// Longer name used as the first part of SecondaryText; unlike TypeBadge, Text items are
        /// not split by extension.
        /// </summary>
        public string TypeLabel
        {
            get
            {
                switch (Kind)
                {
                    case AgentAttachmentKind.Image:
                        return "Image";
                    case AgentAttachmentKind.Text:
                        return "Text";
                    case AgentAttachmentKind.Word:
                        return "Word";
                    case AgentAttachmentKind.Pdf:
                        return "PDF";
                    case AgentAttachmentKind.PowerPoint:
                        return "PowerPoint";
                    case AgentAttachmentKind.Spreadsheet:
                        return Extension.Equals(".csv", StringComparison.OrdinalIgnoreCase) ? "CSV" : "Spreadsheet";
                    default:
                        return "Unsupported";
                }
            }
        }

        /// <summary>
        /// Built on every read, and it checks the disk each time through File.Exists, so a cache
        /// file deleted after attaching shows the missing marker whenever the value is read again.
        /// Example: a Pdf item with DisplaySize "1.5 KB" whose file is gone reads "PDF | 1.5 KB | "
        /// plus the missing-file text; with no DisplaySize it is "PDF | " plus that text.
        /// </summary>
        public string SecondaryText
        {
            get
            {
                if (IsPending)
                    return LanguageManager.GetString("AgentChat_AttachmentLoading");

                string missing = File.Exists(CachePath) ? "" : " | " + LanguageManager.GetString("AgentChat_FileMissingShort");
                if (!string.IsNullOrEmpty(DisplaySize))
                    return TypeLabel + " | " + DisplaySize + missing;
                return TypeLabel + missing;
            }
        }

        /// <summary>
        /// Name of the reader tool matched to this file type; .csv spreadsheets go to the
        /// plain-text reader, and Image and Unsupported items get an empty string.
        /// </summary>
        public string RecommendedTool
        {
            get
            {
                switch (Kind)
                {
                    case AgentAttachmentKind.Text:
                        return "read_txt";
                    case AgentAttachmentKind.Word:
                        return "read_docx";
                    case AgentAttachmentKind.Pdf:
                        return "read_pdf";
                    case AgentAttachmentKind.PowerPoint:
                        return "read_pptx";
                    case AgentAttachmentKind.Spreadsheet:
                        return Extension.Equals(".csv", StringComparison.OrdinalIgnoreCase) ? "read_txt" : "read_xlsx";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Copies every stored property and keeps the same Id, so the copy still identifies the
        /// same attachment. Thumbnail is copied as a reference, so both items share one
        /// ImageSource.
        /// </summary>
        public AgentAttachmentItem CloneForMessage()
        {
            return new AgentAttachmentItem
            {
                Id = Id,
                OriginalName = OriginalName,
                CachePath = CachePath,
                Extension = Extension,
                Kind = Kind,
                SizeBytes = SizeBytes,
                DisplaySize = DisplaySize,
                CreatedAt = CreatedAt,
                Thumbnail = Thumbnail,
                IsPending = IsPending
            };
        }

        /// <summary>
        /// Writes the persistent fields under snake_case keys, leaving out Thumbnail and IsPending.
        /// Kind goes out as its enum name so FromJson can parse it back.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject ToJson()
        {
            return new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = Id ?? "",
                ["original_name"] = OriginalName ?? "",
                ["cache_path"] = CachePath ?? "",
                ["extension"] = Extension ?? "",
                ["kind"] = Kind.ToString(),
                ["size_bytes"] = SizeBytes,
                ["display_size"] = DisplaySize ?? "",
                ["created_at"] = CreatedAt.ToString("o")
            };
        }

        /// <summary>
        /// Returns null for a null or non-object token. Every field is optional: a missing id gets
        /// a fresh GUID, missing strings become empty, and an unparsable size, kind or date keeps
        /// the constructor default (0, Unsupported, current time).
        /// </summary>
        public static AgentAttachmentItem? FromJson(Newtonsoft.Json.Linq.JToken token)
        {
            if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.Object)
                return null;

            var item = new AgentAttachmentItem();
            item.Id = token["id"]?.ToString() ?? Guid.NewGuid().ToString("N");
            item.OriginalName = token["original_name"]?.ToString() ?? "";
            item.CachePath = token["cache_path"]?.ToString() ?? "";
            item.Extension = token["extension"]?.ToString() ?? "";
            item.DisplaySize = token["display_size"]?.ToString() ?? "";

            long size;
            // Reads the value through its text, so both a JSON number and a numeric string are
            // accepted.
            if (long.TryParse(token["size_bytes"]?.ToString(), out size))
                item.SizeBytes = size;

            AgentAttachmentKind kind;
            string kindText = token["kind"]?.ToString() ?? "";
            // This overload of Enum.TryParse is case-sensitive and matches the exact names ToJson
            // writes; an unknown name leaves Kind as Unsupported, which makes DeserializeList drop
            // the item.
            if (Enum.TryParse(kindText, out kind))
                item.Kind = kind;

            DateTime createdAt;
            if (DateTime.TryParse(token["created_at"]?.ToString(), out createdAt))
                item.CreatedAt = createdAt;

            return item;
        }

        /// <summary>
        /// Produces compact array text; a null input, or one holding only null or Unsupported
        /// entries, yields "[]".
        /// </summary>
        public static string SerializeList(IEnumerable<AgentAttachmentItem> attachments)
        {
            var arr = new Newtonsoft.Json.Linq.JArray();
            if (attachments != null)
            {
                foreach (var attachment in attachments)
                {
                    if (attachment == null || attachment.Kind == AgentAttachmentKind.Unsupported)
                        continue;
                    arr.Add(attachment.ToJson());
                }
            }
            return arr.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Blank text gives an empty collection. A parse failure anywhere discards whatever was
        /// already read and returns a fresh empty collection rather than a partial list.
        /// </summary>
        public static ObservableCollection<AgentAttachmentItem> DeserializeList(string? json)
        {
            var resultItems = new ObservableCollection<AgentAttachmentItem>();
            if (string.IsNullOrWhiteSpace(json))
                return resultItems;

            try
            {
                var arr = Newtonsoft.Json.Linq.JArray.Parse(json);
                foreach (var token in arr)
                {
                    var item = FromJson(token);
                    if (item != null && item.Kind != AgentAttachmentKind.Unsupported)
                        resultItems.Add(item);
                }
            }
            catch
            {
                return new ObservableCollection<AgentAttachmentItem>();
            }

            return resultItems;
        }

        /// <summary>
        /// Picks the unit from the size and prints at most one decimal using the current culture's
        /// separator. Examples: 1023 gives "1023 B"; 1536 / 1024 = 1.5 gives "1.5 KB"; 1048576
        /// gives exactly 1 and prints "1 MB" because "0.#" drops a zero decimal. Values just under
        /// a boundary can round up: 1048575 gives "1024 KB". Zero and negative values take the
        /// bytes branch.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 1024)
                return bytes + " B";
            if (bytes < 1024 * 1024)
                return (bytes / 1024.0).ToString("0.#") + " KB";
            if (bytes < 1024L * 1024L * 1024L)
                return (bytes / (1024.0 * 1024.0)).ToString("0.#") + " MB";
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.#") + " GB";
        }
    }

    /// <summary>
    /// Every notifying setter except ChatMsgDisplay compares before assigning, so setting an
    /// identical value raises nothing. Setters whose value feeds a derived Visibility also raise
    /// that derived name.
    /// </summary>
    public class AIAChatMsgItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isThinking = false;
        private string _thinkingHint = "Thinking...";
        /// <summary>
        /// Null and empty both count as "no tool call" for ToolCallVisibility.
        /// </summary>
        private string _toolCallStatus = null;
        private string _toolCallElapsed = "";
        private bool _isRunning = false;
        private string _runningHint = "";
        private string _model3DPath = null;
        private FrameworkElement _model3DBrowser = null;
        private string _videoPath = null;
        private FrameworkElement _videoElement = null;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property names are passed as string literals, so renaming a property means updating its
        /// literals too, or bindings stop refreshing.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private string chatMsg = "";
        public string ChatMsg
        {
            get { return chatMsg; }
            set
            {
                if (chatMsg != value)
                {
                    chatMsg = value;
                    OnPropertyChanged("ChatMsg");
                }
            }
        }
        private bool isRawMarkdown { get; set; } = false;
        public bool IsRawMarkdown
        {
            get { return isRawMarkdown; }
            set
            {
                if (isRawMarkdown != value)
                {
                    isRawMarkdown = value;
                    OnPropertyChanged("IsRawMarkdown");
                }
            }
        }
        private string chatMsgDisplay = "";
        /// <summary>
        /// Unlike ChatMsg, this raises PropertyChanged on every assignment, even with unchanged
        /// text, so reassigning it makes the view re-read it.
        /// </summary>
        public string ChatMsgDisplay
        {
            get { return chatMsgDisplay; }
            set
            {
                chatMsgDisplay = value;
                this.OnPropertyChanged("ChatMsgDisplay");
            }
        }

        /// <summary>
        /// Plain property with no notification. IsHuman, the alignment and avatar-side values, and
        /// UpdateData all read it, so set it before binding the item or calling UpdateData.
        /// </summary>
        public string ChatRole { get; set; }

        public long chatRound {  get; set; }
        public long ChatRound
        {
            get { return chatRound; }
            set
            {
                if (chatRound != value)
                {
                    chatRound = value;
                    OnPropertyChanged("ChatRound");
                }
            }
        }

        private string roleTitle {  get; set; }        
        public string RoleTitle
        {
            get { return roleTitle; }
            set
            {
                if (roleTitle != value)
                {
                    roleTitle = value;
                    OnPropertyChanged("RoleTitle");
                }
            }
        }
        public BitmapImage avatar { get; set; }
        public BitmapImage Avatar
        {
            get { return avatar; }
            set
            {
                if (avatar != value)
                {
                    avatar = value;
                    OnPropertyChanged("Avatar");
                }
            }
        }
        public Visibility showOpPanel { get; set; } = Visibility.Collapsed;
        public Visibility ShowOpPanel
        {
            get { return showOpPanel; }
            set
            {
                if (showOpPanel != value)
                {
                    showOpPanel = value;
                    OnPropertyChanged("ShowOpPanel");
                }
            }
        }      

        /// <summary>
        /// Initialised non-null so AddImage can add at once; the setter does not replace null, so
        /// keep a collection assigned before calling AddImage.
        /// </summary>
        private ObservableCollection<System.Windows.Media.Imaging.BitmapImage> images = new ObservableCollection<System.Windows.Media.Imaging.BitmapImage>();
        public ObservableCollection<System.Windows.Media.Imaging.BitmapImage> Images
        {
            get { return images; }
            set
            {
                if (images != value)
                {
                    images = value;
                    OnPropertyChanged("Images");
                    OnPropertyChanged("HasImages");
                }
            }
        }

        /// <summary>
        /// Derived from the count rather than stored. ObservableCollection only reports changes to
        /// its own contents, so the setter and AddImage raise this name by hand.
        /// </summary>
        public Visibility HasImages
        {
            get { return (images != null && images.Count > 0) ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Kept separate from Images, with its own HasImagesSend flag; nothing here copies between
        /// the two.
        /// </summary>
        private ObservableCollection<System.Windows.Media.Imaging.BitmapImage> imagesSend = new ObservableCollection<System.Windows.Media.Imaging.BitmapImage>();
        public ObservableCollection<System.Windows.Media.Imaging.BitmapImage> ImagesSend
        {
            get { return imagesSend; }
            set
            {
                if (imagesSend != value)
                {
                    imagesSend = value;
                    OnPropertyChanged("ImagesSend");
                    OnPropertyChanged("HasImagesSend");
                }
            }
        }

        public Visibility HasImagesSend
        {
            get { return (imagesSend != null && imagesSend.Count > 0) ? Visibility.Visible : Visibility.Collapsed; }
        }

        private ObservableCollection<AgentAttachmentItem> attachments = new ObservableCollection<AgentAttachmentItem>();
        public ObservableCollection<AgentAttachmentItem> Attachments
        {
            get { return attachments; }
            set
            {
                if (attachments != value)
                {
                    // Null is replaced by an empty collection, so HasAttachments and AddAttachment
                    // always have a list to work with.
                    attachments = value ?? new ObservableCollection<AgentAttachmentItem>();
                    OnPropertyChanged("Attachments");
                    OnPropertyChanged("HasAttachments");
                }
            }
        }

        public Visibility HasAttachments
        {
            get { return (attachments != null && attachments.Count > 0) ? Visibility.Visible : Visibility.Collapsed; }
        }

        // Visual feedback for "Thinking" / "ToolCall" / "Running" states
        public bool IsThinking
        {
            get { return _isThinking; }
            set
            {
                if (_isThinking != value)
                {
                    _isThinking = value;
                    OnPropertyChanged("IsThinking");
                    OnPropertyChanged("ThinkingVisibility");
                }
            }
        }

        public Visibility ThinkingVisibility
        {
            get { return _isThinking ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string ThinkingHint
        {
            get { return _thinkingHint; }
            set
            {
                if (_thinkingHint != value)
                {
                    _thinkingHint = value;
                    OnPropertyChanged("ThinkingHint");
                }
            }
        }

        public string ToolCallStatus
        {
            get { return _toolCallStatus; }
            set
            {
                if (_toolCallStatus != value)
                {
                    _toolCallStatus = value;
                    OnPropertyChanged("ToolCallStatus");
                    OnPropertyChanged("ToolCallVisibility");
                }
            }
        }

        public string ToolCallElapsed
        {
            get { return _toolCallElapsed; }
            set
            {
                if (_toolCallElapsed != value)
                {
                    _toolCallElapsed = value;
                    OnPropertyChanged("ToolCallElapsed");
                }
            }
        }

        /// <summary>
        /// Visible only while ToolCallStatus holds text; setting it to null or "" collapses it and
        /// leaves ToolCallElapsed as it was.
        /// </summary>
        public Visibility ToolCallVisibility
        {
            get { return string.IsNullOrEmpty(_toolCallStatus) ? Visibility.Collapsed : Visibility.Visible; }
        }

        // Running / executing state
        public bool IsRunning
        {
            get { return _isRunning; }
            set
            {
                if (_isRunning != value)
                {
                    _isRunning = value;
                    OnPropertyChanged("IsRunning");
                    OnPropertyChanged("RunningVisibility");
                }
            }
        }

        public Visibility RunningVisibility
        {
            get { return _isRunning ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string RunningHint
        {
            get { return _runningHint; }
            set
            {
                if (_runningHint != value)
                {
                    _runningHint = value;
                    OnPropertyChanged("RunningHint");
                }
            }
        }

        // 3D model viewer support
        public string Model3DPath
        {
            get { return _model3DPath; }
            set
            {
                if (_model3DPath != value)
                {
                    _model3DPath = value;
                    OnPropertyChanged("Model3DPath");
                    OnPropertyChanged("HasModel3D");
                }
            }
        }

        /// <summary>
        /// Keyed on the path only; Model3DBrowser is set separately and may still be null when this
        /// becomes Visible.
        /// </summary>
        public Visibility HasModel3D
        {
            get { return string.IsNullOrEmpty(Model3DPath) ? Visibility.Collapsed : Visibility.Visible; }
        }

        public FrameworkElement Model3DBrowser
        {
            get { return _model3DBrowser; }
            set
            {
                if (_model3DBrowser != value)
                {
                    _model3DBrowser = value;
                    OnPropertyChanged("Model3DBrowser");
                }
            }
        }

        public string VideoPath
        {
            get { return _videoPath; }
            set
            {
                if (_videoPath != value)
                {
                    _videoPath = value;
                    OnPropertyChanged("VideoPath");
                    OnPropertyChanged("HasVideo");
                }
            }
        }

        /// <summary>
        /// Keyed on VideoPath only, independent of whether VideoElement has been set.
        /// </summary>
        public Visibility HasVideo
        {
            get { return string.IsNullOrEmpty(VideoPath) ? Visibility.Collapsed : Visibility.Visible; }
        }

        public FrameworkElement VideoElement
        {
            get { return _videoElement; }
            set
            {
                if (_videoElement != value)
                {
                    _videoElement = value;
                    OnPropertyChanged("VideoElement");
                }
            }
        }

        /// <summary>
        /// Ordinal string comparison with AIAChatRole.Human, so any other role, not only AI, aligns
        /// left with the avatar on the left.
        /// </summary>
        public bool IsHuman => ChatRole == AIAChatRole.Human;
        public HorizontalAlignment MessageAlignment => IsHuman ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        public Visibility AvatarLeftVisibility => !IsHuman ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AvatarRightVisibility => IsHuman ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The collection reports the add itself; HasImages is re-raised so the flag refreshes when
        /// the first image turns it from Collapsed to Visible.
        /// </summary>
        public void AddImage(BitmapImage img)
        {
            images.Add(img);
            OnPropertyChanged("HasImages");
        }

        public void AddImageSend(BitmapImage img)
        {
            imagesSend.Add(img);
            OnPropertyChanged("HasImagesSend");
        }

        /// <summary>
        /// Null items are ignored, so this method never puts a null entry in the list.
        /// </summary>
        public void AddAttachment(AgentAttachmentItem item)
        {
            if (item == null)
                return;
            attachments.Add(item);
            OnPropertyChanged("HasAttachments");
        }

        /// <summary>
        /// Only a role equal to AIAChatRole.AI gets the AI avatar, the "AI" title and a visible
        /// operation panel; every other role is treated as the user. The values go through
        /// notifying setters, so a bound view refreshes.
        /// </summary>
        public void UpdateData()
        {
            if(ChatRole == AIAChatRole.AI)
            {
                this.Avatar = AIAChatRole.AIAvatar;
                this.RoleTitle = "AI";
                this.ShowOpPanel = Visibility.Visible;
            }
            else
            {
                // The configured avatar path is used only if that file exists; a null or missing
                // path falls back to the bundled human avatar.
                string? path = Config.get().UserBaseInfo.Avatar;
                if (path != null && File.Exists(path))
                {
                    this.Avatar = ImageUtils.getImageSource(path);
                }
                else
                {
                    this.Avatar = AIAChatRole.HumanAvatar;
                }
                this.RoleTitle = "You";
                this.ShowOpPanel = Visibility.Collapsed;
            }
        }
    }
}
