/*
 * Models one day cell of a weekly sign-in strip for WPF binding, where every bindable property
 * raises PropertyChanged only when its value actually changes. The constructor takes the day's
 * time window from DateTimeUtils.GetWeekDayTimeRange and builds localized labels through
 * LanguageManager, then calls setSigned. setSigned is the one place that both records the signed
 * state and picks the matching theme styles, brushes, font size and image visibility. Calls made
 * with isClick set also enforce the time window.
 */
using AIDesktopTools.Utils;
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    public class SignInInfo : INotifyPropertyChanged
    {
        private int dayWhich;
        public int DayWhich
        {
            get { return dayWhich; }
            set
            {
                if (dayWhich != value)
                {
                    dayWhich = value;
                    OnPropertyChanged(nameof(DayWhich));
                }
            }
        }

        private string dayWhichStr = "";
        public string DayWhichStr
        {
            get { return dayWhichStr; }
            set
            {
                if (dayWhichStr != value)
                {
                    dayWhichStr = value;
                    OnPropertyChanged(nameof(DayWhichStr));
                }
            }
        }

        private int dayScore;
        public int DayScore
        {
            get { return dayScore; }
            set
            {
                if (dayScore != value)
                {
                    dayScore = value;
                    OnPropertyChanged(nameof(DayScore));
                }
            }
        }

        private string dayScoreStr = "";
        public string DayScoreStr
        {
            get { return dayScoreStr; }
            set
            {
                if (dayScoreStr != value)
                {
                    dayScoreStr = value;
                    OnPropertyChanged(nameof(DayScoreStr));
                }
            }
        }

        private double dayScoreStrFontSize;
        public double DayScoreStrFontSize
        {
            get { return dayScoreStrFontSize; }
            set
            {
                if (dayScoreStrFontSize != value)
                {
                    dayScoreStrFontSize = value;
                    OnPropertyChanged(nameof(DayScoreStrFontSize));
                }
            }
        }

        /// <summary>
        /// Starts as an empty TimeRange, so the property is never null even before the constructor
        /// replaces it.
        /// </summary>
        private TimeRange signTimeRange = new TimeRange();
        public TimeRange SignTimeRange
        {
            get { return signTimeRange; }
            set
            {
                // object.Equals falls back to reference comparison because TimeRange does not
                // override equality, so assigning a new instance with the same bounds still
                // notifies.
                if (!object.Equals(signTimeRange, value))
                {
                    signTimeRange = value;
                    OnPropertyChanged(nameof(SignTimeRange));
                }
            }
        }

        private Visibility showSignedImage = Visibility.Collapsed;
        public Visibility ShowSignedImage
        {
            get { return showSignedImage; }
            set
            {
                if (showSignedImage != value)
                {
                    showSignedImage = value;
                    OnPropertyChanged(nameof(ShowSignedImage));
                }
            }
        }

        private SolidColorBrush? borderBrush;
        public SolidColorBrush? BorderBrush
        {
            get { return borderBrush; }
            set
            {
                if (!object.Equals(borderBrush, value))
                {
                    borderBrush = value;
                    OnPropertyChanged(nameof(BorderBrush));
                }
            }
        }

        private SolidColorBrush? textColor;
        public SolidColorBrush? TextColor
        {
            get { return textColor; }
            set
            {
                if (!object.Equals(textColor, value))
                {
                    textColor = value;
                    OnPropertyChanged(nameof(TextColor));
                }
            }
        }

        private System.Windows.Style? borderShadow;
        public System.Windows.Style? BorderShadow
        {
            get { return borderShadow; }
            set
            {
                if (!object.Equals(borderShadow, value))
                {
                    borderShadow = value;
                    OnPropertyChanged(nameof(BorderShadow));
                }
            }
        }

        /// <summary>
        /// Plain field, not a property, so changing it raises no PropertyChanged; bindings see only
        /// the styling properties that setSigned updates.
        /// </summary>
        public bool isSigned = false;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SignInInfo(int dayScore, int dayWhich, bool isSigned)
        {
            // The window must be set before setSigned runs, because setSigned compares the current
            // time against it.
            this.SignTimeRange = DateTimeUtils.GetWeekDayTimeRange(dayWhich);
            this.DayScore = dayScore;
            // DayScore is assigned first because the format call reads the property back; for
            // example, a score of 5 fills the localized plus-points template with 5.
            this.DayScoreStr = string.Format(LanguageManager.GetString("UserCenter_PlusPoints"), this.DayScore);
            this.DayWhich = dayWhich;
            this.DayWhichStr = string.Format(LanguageManager.GetString("UserCenter_DayN"), this.DayWhich);
            // isClick defaults to false here, so the initial state is applied without the
            // time-window check or any error box.
            this.setSigned(isSigned);
        }

        /// <summary>
        /// Returns false only when a click on a day not yet signed falls outside SignTimeRange, and
        /// then leaves state and styles untouched. Every other call, including one on an already
        /// signed day, stores isSigned, restyles the cell and returns true.
        /// </summary>
        public bool setSigned(bool isSigned, bool isClick = false)
        {
            long curTimestamp = DateTimeUtils.GetNowTimestamp();
            if (!this.isSigned && isClick)
            {
                // Both bounds are inclusive: a timestamp equal to TimeStart or TimeEnd passes both
                // checks.
                if (curTimestamp < this.SignTimeRange.TimeStart)
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("UserCenter_NotYetTime"));
                    return false;
                }
                else if (curTimestamp > this.SignTimeRange.TimeEnd)
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("UserCenter_MissedTime"));
                    return false;
                }
            }

            this.isSigned = isSigned;
            // Signed look: shadow style 2, brushes SCB_10 and SCB_13, font size 12 and the signed
            // image shown.
            if (isSigned)
            {
                this.BorderShadow = ThemeUtils.getStyle("BorderShadow2");
                this.TextColor = ThemeUtils.getSolidColorBrush("SCB_10");
                this.ShowSignedImage = Visibility.Visible;
                this.DayScoreStrFontSize = 12;
                this.BorderBrush = ThemeUtils.getSolidColorBrush("SCB_13");
            }
            else
            {
                this.BorderShadow = ThemeUtils.getStyle("BorderShadow3");
                this.TextColor = ThemeUtils.getSolidColorBrush("SCB_1");
                this.ShowSignedImage = Visibility.Collapsed;
                this.DayScoreStrFontSize = 14;
                this.BorderBrush = ThemeUtils.getSolidColorBrush("SCB_22");
                // A day that ended without being signed reuses the signed shadow, colours and font
                // size, but keeps the signed image collapsed. The hidden image is then the only
                // visual difference from a signed day.
                if (curTimestamp > this.SignTimeRange.TimeEnd)
                {
                    this.BorderShadow = ThemeUtils.getStyle("BorderShadow2");
                    this.TextColor = ThemeUtils.getSolidColorBrush("SCB_10");
                    this.DayScoreStrFontSize = 12;
                    this.BorderBrush = ThemeUtils.getSolidColorBrush("SCB_13");
                }
            }
            return true;
        }
    }
}
