/*
 * Holds one chat round's number, title, timestamp, id and date-type label for WPF data binding,
 * raising PropertyChanged only when a setter receives a value that differs from the stored one.
 * The two Visibility properties drive a title that is shown either as text or as an editor, and
 * enableEditMode switches them as a pair so exactly one is Visible. Because Visibility.Visible is
 * the enum's zero value, a new item starts in preview mode, with the preview title Visible and the
 * editor Collapsed.
 */
using System.ComponentModel;
using System.Windows;

namespace AIDesktopTools.DataItems
{
    public class AIAChatRoundItem : INotifyPropertyChanged
    {
        // 实现属性变化时的通知
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every setter calls this after storing the new value, so listeners that read the property
        /// during the event see the updated value.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private long chatRound { get; set; }
        public long ChatRound { 
            set
            {
                // The equality guard suppresses redundant notifications, so re-assigning the
                // current round number raises nothing.
                if (chatRound != value)
                {
                    this.chatRound = value;
                    OnPropertyChanged(nameof(ChatRound));
                }
            } 
            get { return this.chatRound; } 
        }

        private string roundTitle { get; set; } = "";
        public string RoundTitle
        {
            set
            {
                if (roundTitle != value)
                {
                    this.roundTitle = value;
                    OnPropertyChanged(nameof(RoundTitle));
                }
            }
            get
            {
                return roundTitle;
            }
        }

        private long chatTimestamp { get; set; }
        public long ChatTimestamp {
            set
            {
                if (chatTimestamp != value)
                {
                    this.chatTimestamp = value;
                    OnPropertyChanged(nameof(ChatTimestamp));
                }
            }
            get { return this.chatTimestamp; } 
        }

        private long id { get; set; }
        public long Id
        {
            set
            {
                if (id != value)
                {
                    this.id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }
            get { return this.id; }
        }


        private string dateTimeType { get; set; }
        public string DateTimeType
        {
            get
            {
                return dateTimeType;
            }
            set
            {
                if(dateTimeType!=value)
                {
                    this.dateTimeType = value;
                    OnPropertyChanged(nameof(DateTimeType));
                }
            }
        }

        /// <summary>
        /// There is no initializer, so it starts at Visibility.Visible, the enum's default, which
        /// pairs with the Collapsed editor below.
        /// </summary>
        private Visibility showPreviewRoundTitle { get; set; }
        public Visibility ShowPreviewRoundTitle { 
            set
            {
                if (showPreviewRoundTitle != value)
                {
                    this.showPreviewRoundTitle = value;
                    OnPropertyChanged(nameof(ShowPreviewRoundTitle));
                }
            }
            get { return showPreviewRoundTitle; }
        }
         

        private Visibility showEditRoundTitle { get; set; } = Visibility.Collapsed;
        public Visibility ShowEditRoundTitle {
            set
            {
                if (showEditRoundTitle != value)
                {
                    this.showEditRoundTitle = value;
                    OnPropertyChanged(nameof(ShowEditRoundTitle));
                }

            }
            get { return showEditRoundTitle; }
        }

        /// <summary>
        /// Passing true shows the editor and collapses the preview, and false does the reverse.
        /// Each setter notifies only if its value actually changes, so calling this twice with the
        /// same flag raises no events the second time.
        /// </summary>
        public void enableEditMode(bool isEditMode)
        {
            //是编辑模式
            if (isEditMode)
            {
                this. ShowEditRoundTitle = Visibility . Visible;
                this. ShowPreviewRoundTitle = Visibility . Collapsed;
            }
            else
            {//是预览模式
                this.ShowEditRoundTitle = Visibility.Collapsed;
                this.ShowPreviewRoundTitle = Visibility.Visible;
            }
        }
    }
}
