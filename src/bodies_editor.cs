/*
 * Shows the rows of tbl_bodies in a grid and lets the user add, rename and delete them, and
 * optionally tick rows to build a list of body_id values. FillBodies reloads the grid from the
 * database. It keeps ticks across the reload by reading the chk column into checked_items before
 * dropping the old source, then setting them again on the new rows. Grid selection fills the name
 * and description boxes, and the selection and the name box together decide which of the add,
 * update and delete buttons are enabled. On close, checked_items is rebuilt from the chk column so
 * the caller can read it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace bom_manager
{
    /// <summary>
    /// Interaction logic for bodies_editor.xaml
    /// </summary>
    public partial class bodies_editor : Window
    {

        /// <summary>
        /// Supplies database reads through da.GetDS, the insert, update and delete calls for
        /// tbl_bodies, and the AppName used as the message box title.
        /// </summary>
        utills __utills;
        /// <summary>
        /// Ids of ticked bodies. A null value passed to the constructor turns tick mode off;
        /// FillBodies and Window_Closed replace the list with a new one.
        /// </summary>
        public List<long> checked_items;

        /// <summary>
        /// Stops itself on its first tick, so each Start gives one grid refresh 300 ms later.
        /// </summary>
        System.Windows.Threading.DispatcherTimer filter_timer;


        /// <summary>
        /// The chk values must be read from the current table before ItemsSource is set to null, or
        /// ticks made since the last load would be lost.
        /// </summary>
        private void FillBodies()
        {

            try
            {
                // On the first call ItemsSource is still null, so checked_items keeps the list
                // passed to the constructor.
                if(dt_grid2.ItemsSource!=null)
                {
                    List<long> l = new List<long>();
                    foreach (DataRow r in ((DataView)dt_grid2.Items.SourceCollection).Table.Rows)
                    {
                        // The value is compared as text, so any value whose text is not "0" counts
                        // as ticked.
                        if(r["chk"].ToString()!="0")
                        {
                            l.Add((long)r["body_id"]);
                        }
                    }
                    checked_items = l;

                    dt_grid2.ItemsSource = null;
                }
                // Every row gets an extra chk column starting at 0, and the row with body_id '0'
                // is left out of the list.
                string q = "select (0) as chk, * from tbl_bodies where body_id<>\'0\'";
                DataSet ds = __utills.da.GetDS(q);

                // Ticks are set again by matching body_id, checking each row against each saved
                // id; a duplicate id only sets the same row to 1 again.
                if (checked_items != null)
                {
                    if (checked_items.Count > 0)
                    {
                        foreach (DataRow r in ds.Tables[0].Rows)
                        {
                            foreach(var l in checked_items)
                            {
                                if(l==(long)r["body_id"])
                                {
                                    r["chk"] = 1L;
                                }
                            }
                            
                    }
                    }
                }


            // The old selection is gone after rebinding, so both text boxes are cleared.
            dt_grid2.ItemsSource = ds.Tables[0].DefaultView;
                txt_description.Text = "";
                txt_name.Text = "";
            }
            catch (Exception ex)
            {
                // A failed query or cast leaves the grid as it was before this point and only
                // shows the message.
                MessageBox.Show(ex.Message, utills.AppName);
            }
           
            
        }


        /// <summary>
        /// When __checked_items is null, the tick column and the apply button are hidden. Any list,
        /// even an empty one, shows both. checked_items is set before FillBodies so the first load
        /// can show those ticks, and FillBodies runs after InitializeComponent because it uses
        /// dt_grid2.
        /// </summary>
        public bodies_editor(utills __u,List<long>__checked_items=null)
        {
            __utills = __u;
            checked_items = __checked_items;
            InitializeComponent();


            FillBodies();

            if(checked_items!=null)
            {
                dt_grid2.Columns[0].Visibility = Visibility.Visible;
            }
            else
            {
                dt_grid2.Columns[0].Visibility = Visibility.Collapsed;
                btn_apply.Visibility = Visibility.Hidden;
            }


            
            filter_timer = new System.Windows.Threading.DispatcherTimer();
            filter_timer.Tick += new EventHandler(filter_timer_Tick);
            filter_timer.Interval = new TimeSpan(0, 0, 0, 0, 300);
        }

        /// <summary>
        /// Stopping first makes each Start produce a single refresh.
        /// </summary>
        void filter_timer_Tick(object sender, EventArgs e)
        {
            filter_timer.Stop();
            dt_grid2.Items.Refresh();
        }


        /// <summary>
        /// Selects the first row whose description equals text exactly. The same index i is used
        /// for Items and for Table.Rows, so a match depends on the grid listing rows in table
        /// order.
        /// </summary>
        private void Find(string text)
        {
            for (int i = 0; i < dt_grid2.Items.Count; i++)
            {
                if (text == ((DataView)dt_grid2.Items.SourceCollection).Table.Rows[i]["description"].ToString())
                {
                    dt_grid2.SelectedItem = dt_grid2.Items[i];
                    break;
                }
            }
        }


        /// <summary>
        /// Filling txt_name raises txt_name_TextChanged, which can enable add and update. Both
        /// buttons are disabled after it, so they only turn on once the user edits the name.
        /// </summary>
        private void dt_grid2_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (e.AddedItems != null&&e.AddedItems.Count>0)
                {

                    DataRow r = ((DataRowView)e.AddedItems[0]).Row;
                    

                    txt_name.Text = r["description"].ToString();
                    txt_description.Text = r["description_long"].ToString();
                    btn_del.IsEnabled = true;
                }
                else
                {
                    txt_name.Text = "";
                    txt_description.Text = "";
                    btn_del.IsEnabled = false;

                }

                btn_upd.IsEnabled = false;
                btn_add.IsEnabled = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Add needs a non-empty name. Update also needs a selected cell to know which row to
        /// change.
        /// </summary>
        private void txt_name_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (txt_name.Text != "")
            {
                btn_add.IsEnabled = true;
                if (dt_grid2.SelectedCells != null && dt_grid2.SelectedCells.Count > 0)
                {
                    btn_upd.IsEnabled = true;
                }
                else
                {
                    btn_upd.IsEnabled = false;
                }
            }
            else
            {
                btn_add.IsEnabled = false;
                btn_upd.IsEnabled = false;
            }
        }

        /// <summary>
        /// Counts rows with the same trimmed description before inserting. Single quotes are
        /// doubled to fit the SQL literal, so it's becomes 'it''s'.
        /// </summary>
        private void btn_add_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                string q = "select count(*) from tbl_bodies where description = \'" +
                    txt_name.Text.Trim().Replace("\'", "\'\'") + "\'";
                if ((long)__utills.da.GetDS(q).Tables[0].Rows[0][0] == 0)
                {
                    // The trimmed name is kept so Find can select the new row after the reload.
                    string s = txt_name.Text.Trim();
                    __utills.Insert_tbl_bodies(txt_name.Text,txt_description.Text);
                    FillBodies();
                    Find(s);
                }
                else
                {
                    MessageBox.Show("\"" + txt_name.Text + "\" already exists in database!", "BOM-Manager");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, utills.AppName);
            }
        }

        /// <summary>
        /// The duplicate check leaves out the row's own body_id, so saving a row under its
        /// unchanged name passes and only a clash with another row is refused. Errors are swallowed
        /// silently.
        /// </summary>
        private void btn_upd_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                if (dt_grid2.SelectedCells != null && dt_grid2.SelectedCells.Count > 0)
                {
                    var o = dt_grid2.SelectedCells[0];
                    DataRow r = ((DataRowView)o.Item).Row;
                    long id = (long)r["body_id"];
                    string s = txt_name.Text.Trim();
                    string q = "select count(*) from tbl_bodies where description = \'" +
                        txt_name.Text.Trim().Replace("\'", "\'\'") + "\' and body_id <> \'" + id + "\'";
                    if ((long)__utills.da.GetDS(q).Tables[0].Rows[0][0] == 0)
                    {
                        __utills.Update_tbl_bodies(txt_name.Text, txt_description.Text, id);
                        FillBodies();
                        Find(s);
                    }
                    else
                    {
                        MessageBox.Show("\"" + txt_name.Text + "\" already exists in database!", "BOM-Manager");
                    }

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshing the items makes the grid load its rows again, and dt_grid2_LoadingRow applies
        /// the new filter text to each one.
        /// </summary>
        private void txt_filter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            dt_grid2.Items.Refresh();
        }

        /// <summary>
        /// Setting DialogResult to true marks the result as accepted. Close then raises
        /// Window_Closed, which stores the ticks.
        /// </summary>
        private void btn_apply_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }
        /// <summary>
        /// Runs on every close, whatever button was used. When the grid has no DataView,
        /// checked_items becomes an empty list rather than null.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            List<long> l = new List<long>();
            DataView dv = dt_grid2.ItemsSource as DataView;
            if (dv != null)
            foreach (DataRow r in dv.Table.Rows)
            {
                if (r["chk"].ToString() != "0")
                {
                    l.Add((long)r["body_id"]);
                }
            }
            checked_items = l;
        }

        /// <summary>
        /// With a non-empty filter, a row stays visible only if description or description_long
        /// contains the trimmed filter text, ignoring case; a filter of " res " matches "Resistor".
        /// Columns are picked by Caption. An empty filter leaves the row's Visibility untouched.
        /// </summary>
        private void dt_grid2_LoadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
        {
            if (e.Row != null)
            {
                try
                {
                    if (txt_filter.Text != "")
                    {
                        bool b = false;
                        string[] names = { "description", "description_long" };
                        for (int i = 0; i < ((DataRowView)e.Row.DataContext).Row.ItemArray.Length; i++)
                        {
                            bool skip = true;
                            for (int j = 0; j < names.Length; j++)
                            {
                                // Only the columns in names are searched.
                                if (((DataRowView)e.Row.DataContext).Row.Table.Columns[i].Caption == names[j])
                                {
                                    skip = false;
                                    break;
                                }
                            }
                            if (!skip)
                            {
                                string s = ((DataRowView)e.Row.DataContext).Row[i].ToString();
                                if (s.ToLower().IndexOf(txt_filter.Text.Trim().ToLower()) != -1)
                                {
                                    b = true;
                                    break;
                                }
                            }
                        }
                        if (b)
                        {
                            e.Row.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            e.Row.Visibility = Visibility.Collapsed;
                            return;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Deletes the selected body after a Yes answer and reloads; ticks on other rows survive
        /// the reload through FillBodies.
        /// </summary>
        private void btn_del_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                if(dt_grid2.SelectedCells!=null && dt_grid2.SelectedCells.Count>0)
                {
                    DataRow r = ((DataRowView)dt_grid2.SelectedCells[0].Item).Row;
                    long id = (long)r["body_id"];
                    if (MessageBox.Show("Confirm deletion?", utills.AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        __utills.Delete_tbl_bodies(id);
                        FillBodies();
                    }
                    }

            }
            catch
            {

            }
        }
    }
}
