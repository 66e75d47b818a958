/*
 * Panel that lays out its children row by row in a fixed number of equal-width columns, using as
 * many rows as needed. Each cell's height is ItemHeight when that is set, otherwise the available
 * height shared equally among the rows. Both properties are registered as affecting measure, so
 * changing either one lays the panel out again.
 */
using System.Windows;
using System.Windows.Controls;

namespace AIDesktopTools.Elements
{
    public class UniformGridRowsAndColumns : Panel
    {
        // 定义附加属性：指定列数
        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.Register("Columns", typeof(int), typeof(UniformGridRowsAndColumns),
                new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure));

        // 定义附加属性：指定项高度
        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register("ItemHeight", typeof(double), typeof(UniformGridRowsAndColumns),
                new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure));

        // 包装器属性
        public int Columns
        {
            get { return (int)GetValue(ColumnsProperty); }
            set { SetValue(ColumnsProperty, value); }
        }

        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            int columns = Columns;
            // The row count is rounded up: 5 children in 3 columns give (5 + 2) / 3 = 2 rows.
            int rows = (InternalChildren.Count + columns - 1) / columns;
            double itemWidth = availableSize.Width / columns;
            // NaN means ItemHeight is unset, so the available height is split among the rows. When
            // the available height is infinite, as in a vertically scrolling host, the result is
            // replaced by 0 below.
            double itemHeight = double.IsNaN(ItemHeight) ? availableSize.Height / rows : ItemHeight;
            if (double.IsInfinity(itemHeight))
            {
                itemHeight = 0;
            }
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(itemWidth, itemHeight));
            }
            double finalWidth = columns * itemWidth;
            // When the available width is infinite, the width falls back to the widest child times
            // the column count; for example, widths 40, 70 and 55 in 3 columns give 210.
            if (double.IsInfinity(finalWidth))
            {
                double maxWidth = 0;
                foreach (UIElement child in InternalChildren)
                {
                    maxWidth = System.Math.Max(maxWidth, child.DesiredSize.Width);
                }
                finalWidth = columns * maxWidth;
            }
            double finalHeight = rows * itemHeight;
            return new Size(finalWidth, finalHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int columns = Columns;
            int children = InternalChildren.Count;
            int rows = (children + columns - 1) / columns;
            double itemWidth = finalSize.Width / columns;
            // Uses the final size rather than the measured one, so the cells stretch to whatever
            // space the parent actually grants.
            double itemHeight = double.IsNaN(ItemHeight) ? finalSize.Height / rows : ItemHeight;

            for (int i = 0; i < children; i++)
            {
                // Children are placed in row-major order: with 3 columns, child 4 goes to row 1,
                // column 1.
                int row = i / columns;
                int col = i % columns;
                Rect rect = new Rect(col * itemWidth, row * itemHeight, itemWidth, itemHeight);
                InternalChildren[i].Arrange(rect);
            }
            double finalWidth = columns * itemWidth;
            double finalHeight = rows * itemHeight;
            return new Size(finalWidth, finalHeight);
        }
    }
}
