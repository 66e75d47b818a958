// Stand-in for HandyControl's CompareSlider, written from the program's calls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace HandyControl.Controls
{
    /// <summary>
    /// Slider over two contents: TargetContent shows left of the split at Value, SourceContent right
    /// of it. The template's Track is named PART_Track, as the callers look it up by that name.
    /// </summary>
    public class CompareSlider : Slider
    {
        private const string TemplateXaml =
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Slider'>" +
            "<Grid Background='Transparent'>" +
            "<ContentPresenter x:Name='PART_SourceContent' Content='{Binding SourceContent, RelativeSource={RelativeSource TemplatedParent}}'/>" +
            "<ContentPresenter x:Name='PART_TargetContent' Content='{Binding TargetContent, RelativeSource={RelativeSource TemplatedParent}}'/>" +
            "<Track x:Name='PART_Track' Minimum='{TemplateBinding Minimum}' Maximum='{TemplateBinding Maximum}' Value='{TemplateBinding Value}'>" +
            "<Track.Thumb><Thumb Width='4' Background='White'/></Track.Thumb>" +
            "</Track></Grid></ControlTemplate>";

        public static readonly DependencyProperty SourceContentProperty =
            DependencyProperty.Register("SourceContent", typeof(object), typeof(CompareSlider), new PropertyMetadata(null));

        public static readonly DependencyProperty TargetContentProperty =
            DependencyProperty.Register("TargetContent", typeof(object), typeof(CompareSlider), new PropertyMetadata(null));

        public CompareSlider()
        {
            // The template is assigned in code and replaces any style template; HandyControl takes
            // this control's look from its theme style.
            Template = (ControlTemplate)XamlReader.Parse(TemplateXaml);
        }

        public object SourceContent
        {
            get => GetValue(SourceContentProperty);
            set => SetValue(SourceContentProperty, value);
        }

        public object TargetContent
        {
            get => GetValue(TargetContentProperty);
            set => SetValue(TargetContentProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            UpdateSplit();
        }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            UpdateSplit();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdateSplit();
        }

        private void UpdateSplit()
        {
            if (GetTemplateChild("PART_SourceContent") is not UIElement source || GetTemplateChild("PART_TargetContent") is not UIElement target)
            {
                return;
            }
            double range = Maximum - Minimum;
            // The split always runs across the width, because Orientation is never read here.
            double split = range > 0 ? ActualWidth * (Value - Minimum) / range : 0;
            target.Clip = new RectangleGeometry(new Rect(0, 0, split, ActualHeight));
            source.Clip = new RectangleGeometry(new Rect(split, 0, Math.Max(0, ActualWidth - split), ActualHeight));
        }
    }
}
