/*
 * Button that shows a progress value. Setting Progress recolours the text, switches CornerRadius
 * between a running shape and a finished shape, and can replace the content with a percentage. All
 * of this happens in OnProgressChanged, so it reacts only when Progress changes, not when Maximum,
 * ShowProgressContent or the corner radius properties change later.
 */
using AIDesktopTools.Utils;
using HandyControl.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace AIDesktopTools.Elements
{
    public class ProgressButton : Button
    {
        public ProgressButton()
        {
        }

        static ProgressButton()
        {
            // Makes WPF look up a default style keyed by ProgressButton instead of reusing the
            // Button style, so the control's look comes from that style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressButton), new FrameworkPropertyMetadata(typeof(ProgressButton)));
        }

        #region Progress Property
        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register("Progress", typeof(double), typeof(ProgressButton), new PropertyMetadata(0d, OnProgressChanged));

        public double Progress
        {
            get => (double)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        private static void OnProgressChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is not ProgressButton progressButton)
            {
                return;
            }
            progressButton.SetCurrentValue(ProgressProperty, (double)e.NewValue);
            // The threshold is an absolute 50, not a share of Maximum. With Maximum 200, Progress
            // 60 already switches to SCB_1 even though only 30% is done.
            progressButton.Foreground = ThemeUtils.getSolidColorBrush(progressButton.Progress > 50 ? "SCB_1" : "SCB_2");
            // The corner radii are swapped only when the running or finished radius was set
            // locally on this button. ReadLocalValue ignores values that come from a style or from
            // the default.
            if (o.ReadLocalValue(RunningCornerRadiusProperty) != DependencyProperty.UnsetValue)
            {
                // Anything below Maximum counts as running. Reaching or passing Maximum switches
                // to FinishedCornerRadius instead.
                if (progressButton.Progress < progressButton.Maximum)
                {
                    progressButton.CornerRadius = progressButton.RunningCornerRadius;
                }
            }
            if (o.ReadLocalValue(FinishedCornerRadiusProperty) != DependencyProperty.UnsetValue)
            {
                if (progressButton.Progress >= progressButton.Maximum)
                {
                    progressButton.CornerRadius = progressButton.FinishedCornerRadius;
                }
            }
            if (progressButton.ShowProgressContent)
            {
                // The percentage is taken against Maximum and rounded to a whole number; for
                // example, Progress 30 with Maximum 60 shows "50%". This replaces any other
                // Content.
                progressButton.Content = (progressButton.Progress / progressButton.Maximum * 100).ToString("0") + "%";
            }

        }
        #endregion

        #region CornerRadius

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(ProgressButton), new PropertyMetadata(new CornerRadius(0d), OnCornerRadiusChanged));

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        private static void OnCornerRadiusChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is not ProgressButton progressButton)
            {
                return;
            }
            progressButton.SetCurrentValue(CornerRadiusProperty, (CornerRadius)e.NewValue);
        }

        #endregion

        #region RunningCornerRadius

        /// <summary>
        /// Applied to CornerRadius only while Progress is below Maximum, and only if it was set
        /// locally.
        /// </summary>
        public static readonly DependencyProperty RunningCornerRadiusProperty =
            DependencyProperty.Register("RunningCornerRadius", typeof(CornerRadius), typeof(ProgressButton), new PropertyMetadata(new CornerRadius(0d)));

        public CornerRadius RunningCornerRadius
        {
            get { return (CornerRadius)GetValue(RunningCornerRadiusProperty); }
            set { SetValue(RunningCornerRadiusProperty, value); }
        }

        #endregion

        #region FinishedCornerRadius

        public static readonly DependencyProperty FinishedCornerRadiusProperty =
            DependencyProperty.Register("FinishedCornerRadius", typeof(CornerRadius), typeof(ProgressButton), new PropertyMetadata(new CornerRadius(0d)));

        public CornerRadius FinishedCornerRadius
        {
            get { return (CornerRadius)GetValue(FinishedCornerRadiusProperty); }
            set { SetValue(FinishedCornerRadiusProperty, value); }
        }

        #endregion

        #region Maximum Property
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(ProgressButton), new PropertyMetadata(100d));

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }
        #endregion

        #region Minimum Property
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(ProgressButton), new PropertyMetadata(0d));

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }
        #endregion

        #region ShowProgressContent Property
        /// <summary>
        /// True by default, so unless it is turned off, the button's Content is overwritten on each
        /// Progress change.
        /// </summary>
        public static readonly DependencyProperty ShowProgressContentProperty =
            DependencyProperty.Register("ShowProgressContent", typeof(bool), typeof(ProgressButton), new PropertyMetadata(true));

        public bool ShowProgressContent
        {
            get => (bool)GetValue(ShowProgressContentProperty);
            set => SetValue(ShowProgressContentProperty, value);
        }

        #endregion
    }
}
