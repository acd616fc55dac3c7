// Stand-in for the MahApps.Metro package, which no registry here serves.
// Only what VdnTray uses: ProgressRing with IsActive, and the ToggleSwitch with IsChecked, Checked and Unchecked.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A ring drawn while IsActive; nothing otherwise.
    /// </summary>
    public class ProgressRing : Control
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register("IsActive", typeof(bool), typeof(ProgressRing),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (IsActive)
            {
                double radius = System.Math.Min(RenderSize.Width, RenderSize.Height) / 2 - 2;
                drawingContext.DrawEllipse(null, new Pen(Brushes.White, 3), new Point(RenderSize.Width / 2, RenderSize.Height / 2), radius, radius);
            }
        }
    }

    /// <summary>
    /// An on/off switch: a check box with IsChecked, Checked and Unchecked.
    /// </summary>
    public class ToggleSwitch : CheckBox
    {
    }
}
