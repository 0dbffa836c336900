/*
 * Asks for a stock quantity in a dialog and returns it as a signed count in Value: positive when
 * chk is checked, negative when it is not, and 0 on cancel. The constructor also sets the host
 * window to a fixed-size, normal, single-border window with the title "Parts Stock".
 */
using System.Windows.Controls;

namespace bom_manager
{
    public partial class pg_stock : Page
    {
        System.Windows.Window wnd;
        public long Value {get;set;}
         public pg_stock(System.Windows.Window parent, long value=0)
        {
            InitializeComponent();
            Value = value;
            txt_count.Text = Value.ToString();
            wnd = parent;
            wnd.WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
            wnd.WindowState = System.Windows.WindowState.Normal;
            wnd.Title = "Parts Stock";
            wnd.ResizeMode = System.Windows.ResizeMode.NoResize;
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ulong v = 0;
            // Parsing as ulong rejects negative and non-numeric text but accepts 0; for example,
            // "250" with chk unchecked gives a Value of -250.
            if (ulong.TryParse(txt_count.Text, out v)) {
                if (v > 100000) { System.Windows.MessageBox.Show("Income value must be less than 100000", utills.AppName); return; }
                Value = (long)v;
                if (!chk.IsChecked.Value)
                {
                    Value = -Value;
                }
                // Setting DialogResult on a window opened with ShowDialog closes it, so no Close
                // call is needed here.
                wnd.DialogResult = true;
            }else{
                System.Windows.MessageBox.Show("Income value must be an Integer type and greater than Zero!", utills.AppName);
            }
        }
        
        private void Button_Close(object sender, System.Windows.RoutedEventArgs e)
        {
            Value = 0;
            wnd.DialogResult = false;
            wnd.Close();
        }
        
        private void Grid_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Selecting the text means typing replaces the starting value instead of adding to it.
            txt_count.SelectAll();
            txt_count.Focus();
        }

        private void Grid_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            
        }

        private void Page_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return confirms and Escape cancels, calling the button handlers with null arguments,
            // which they never read.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                Button_Click(null, null);
            }
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Button_Close(null, null);
            }
        }


    }
}
