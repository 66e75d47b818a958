/*
 * Holds one billing record for display binding. Only AmountText and DateText raise
 * PropertyChanged; changes to the other properties are not announced to bindings.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AIDesktopTools.DataItems
{
    public sealed class BillingRecordData : INotifyPropertyChanged
    {
        private string amountText = string.Empty;
        private string dateText = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        public string DocumentId { get; set; } = string.Empty;
        public string OrderNo { get; set; } = string.Empty;
        public double AmountPaid { get; set; }
        public string Currency { get; set; } = string.Empty;
        public long PaidTime { get; set; }
        public string DocumentKind { get; set; } = string.Empty;
        public bool CanView { get; set; }
        public bool CanDownloadPdf { get; set; }

        public string AmountText
        {
            get => amountText;
            set
            {
                // An assignment of an equal value returns early, so no change event fires when the
                // text has not changed.
                if (amountText == value)
                {
                    return;
                }

                amountText = value;
                OnPropertyChanged();
            }
        }

        public string DateText
        {
            get => dateText;
            set
            {
                if (dateText == value)
                {
                    return;
                }

                dateText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters pass no argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
