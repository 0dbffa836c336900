// Stand-in for the two controls this program uses from the Extended WPF Toolkit (Xceed.Wpf.Toolkit),
// which no package registry here serves: a text box and a combo box that show a Watermark hint
// while they are empty. Only the members the program's windows use are here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    static class WatermarkHint
    {
        /// <summary>
        /// Paints the hint as the control's background while it is empty, and restores the normal
        /// background once it holds something.
        /// </summary>
        public static void Update(Control control, object watermark, bool empty)
        {
            if (empty && watermark != null)
            {
                TextBlock hint = new TextBlock { Text = watermark.ToString(), Foreground = Brushes.Gray, Margin = new Thickness(3, 1, 0, 0) };
                control.Background = new VisualBrush(hint) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center };
            }
            else
            {
                control.ClearValue(Control.BackgroundProperty);
            }
        }
    }

    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register("Watermark", typeof(object), typeof(WatermarkTextBox),
            new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).UpdateWatermark()));

        public object Watermark
        {
            get { return GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            UpdateWatermark();
        }

        void UpdateWatermark()
        {
            WatermarkHint.Update(this, Watermark, string.IsNullOrEmpty(Text));
        }
    }

    public class WatermarkComboBox : ComboBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register("Watermark", typeof(object), typeof(WatermarkComboBox),
            new PropertyMetadata(null, (d, e) => ((WatermarkComboBox)d).UpdateWatermark()));

        public object Watermark
        {
            get { return GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            UpdateWatermark();
        }

        void UpdateWatermark()
        {
            WatermarkHint.Update(this, Watermark, SelectedItem == null);
        }
    }
}
