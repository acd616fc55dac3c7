// Stand-in for the LedControl assembly, which no registry here serves.
// Only what VdnTray uses: a round light that shows ColorOn while IsActive and ColorNull otherwise.
using System.Windows;
using System.Windows.Media;

namespace LedControl
{
    public class Led : FrameworkElement
    {
        public static readonly DependencyProperty ColorOnProperty = DependencyProperty.Register("ColorOn", typeof(Color), typeof(Led),
            new FrameworkPropertyMetadata(Colors.Green, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ColorNullProperty = DependencyProperty.Register("ColorNull", typeof(Color), typeof(Led),
            new FrameworkPropertyMetadata(Colors.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register("IsActive", typeof(bool), typeof(Led),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public Color ColorOn
        {
            get { return (Color)GetValue(ColorOnProperty); }
            set { SetValue(ColorOnProperty, value); }
        }

        public Color ColorNull
        {
            get { return (Color)GetValue(ColorNullProperty); }
            set { SetValue(ColorNullProperty, value); }
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(16, 16);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double radius = System.Math.Min(RenderSize.Width, RenderSize.Height) / 2;
            Brush fill = new SolidColorBrush(IsActive ? ColorOn : ColorNull);
            drawingContext.DrawEllipse(fill, new Pen(Brushes.DimGray, 1), new Point(RenderSize.Width / 2, RenderSize.Height / 2), radius, radius);
        }
    }
}
