/*
 * Edits a single text value in a small fixed-size dialog. Value reads and writes txt_value
 * directly, so the caller reads the edited text after the dialog returns true.
 */
using System.Windows.Controls;

namespace bom_manager
{
    public partial class pg_text_editor : System.Windows.Controls.Page
    {
        System.Windows.Window wnd;
        /// <summary>
        /// There is no backing field, so Value also returns the edited text after a cancel; callers
        /// must check DialogResult before using it.
        /// </summary>
        public string Value
        {
            get { return txt_value.Text; }
            set { txt_value.Text = value; }
        }
        public pg_text_editor(System.Windows.Window parent, string value)
        {
            InitializeComponent();
            // Fixes the page at 265 by 135 units, and the constructor makes the host window
            // non-resizable.
            Width = 265;
            Height = 135;
            this.Value = value;
            wnd = parent;
            wnd.WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
            wnd.WindowState = System.Windows.WindowState.Normal;
            wnd.Title = "Parts Stock";
            wnd.ResizeMode = System.Windows.ResizeMode.NoResize;
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            wnd.DialogResult = true;
            wnd.Close();
        }
        
        private void Button_Close(object sender, System.Windows.RoutedEventArgs e)
        {
            wnd.DialogResult = false;
            wnd.Close();
        }

        private void Grid_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape cancels and Return accepts, matching the two buttons.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Button_Close(null, null);
            }
            if (e.Key == System.Windows.Input.Key.Return)
            {
                Button_Click(null, null);
            }
        }


    }
}
