/*
 * Shows stock parts from a database view, narrowed by a category tree and by text filters, and
 * shows the documents of the selected part in a second grid. Window_Loaded creates the shared
 * helper, restores the saved layout, builds the pb_id-to-body-codes map and fills the tree.
 * UpdateStock queries v_stock_parts for the selected category subtree, puts the joined body codes
 * into each row, and keeps the full result in row_ds with an empty clone in __ds. ApplyFilter then
 * copies the matching rows into __ds and binds the grid to it. Each stock action calls the helper
 * and then UpdateStock with the row's stock_id, so the same row is selected again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using WinForms = System.Windows.Forms;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using RestSharp;
using Xceed.Wpf.Toolkit;

namespace bom_manager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in Window_Loaded rather than in the constructor, and every handler below reads
        /// settings and data through it.
        /// </summary>
        utills __utills;
        /// <summary>
        /// Holds the Tag of the tree node that UpdateStock last read, with -1 for Show All; it is
        /// passed back to FillCategories so the tree can select that node again after a rebuild.
        /// </summary>
        public int category_id = 0;

        public MainWindow()
        {
            InitializeComponent();
            this.Title = this.Title + " " + utills.AppVersion;
            l_ver.Content = "Version: " + utills.AppVersion;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Init must run before LoadGUI, because LoadGUI reads its saved widths and window
            // state through the helper.
            __utills = new utills();
            __utills.Init();
            LoadGUI();

            // UpdateStock reads pairs, so the map is built before the tree gets a selected node.
            UpdBodyCodes();
            FillCategories(TreeView1, null, 0);
        }

        /// <summary>
        /// Maps each part body id to all of its body codes joined with CRLF; the query sorts by
        /// pb_id, then body_code. For example, rows (5,"A") and (5,"B") give pairs[5] = "A\r\nB". A
        /// new dictionary replaces the old one rather than clearing it, and the (Int64) unboxing
        /// needs pb_id to come back as a 64-bit integer.
        /// </summary>
        void UpdBodyCodes()
        {
            pairs = new SortedDictionary<long, string>();
            string sql = "SELECT body_code, pb_id FROM tbl_part_body_codes order by pb_id, body_code";
            DataSet ds = __utills.da.GetDS(sql);
            foreach(DataRow row in ds.Tables[0].Rows)
            {
                if(pairs.ContainsKey((Int64)row["pb_id"]))
                {
                    string bc = pairs[(Int64)row["pb_id"]];
                    bc += "\r\n" + row["body_code"].ToString();
                    pairs[(Int64)row["pb_id"]] = bc;
                }
                else
                {
                    pairs.Add((Int64)row["pb_id"], row["body_code"].ToString());
                }
            }
        }

        /// <summary>
        /// With a null root the tree is cleared and the "[ Show All ]" node is inserted and
        /// selected before the helper adds the real categories. Its Tag is a boxed Int64 because
        /// UpdateStock unboxes Tag as (int)(Int64), and a boxed int would fail that unbox.
        /// </summary>
        void FillCategories(TreeView component, TreeViewItem root, int category_id, int selected = -1)
        {
            if (root == null)
            {
                component.Items.Clear();
                TreeViewItem show_all = new TreeViewItem();
                show_all.Header = "[ Show All ]";
                show_all.Tag = (Int64)(-1);
                show_all.IsSelected = true;
                component.Items.Add(show_all);
            }
            __utills.FillCategories(component, null, category_id, selected, "", false);
        }
        
        private void TreeView1_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue is null when the selection is cleared, for example while the tree is being
            // rebuilt, and the grid is not reloaded then.
            if (e.NewValue != null)
            {
                UpdateStock();
            }
        }

        /// <summary>
        /// Row backgrounds by stock level: index 0 is the normal colour, index 1 is for counts of 3
        /// to 5, and index 2 is for counts of 2 or less.
        /// </summary>
        SolidColorBrush[] grid1_brushes = new SolidColorBrush[3] { new SolidColorBrush(Color.FromRgb(64, 64, 64)), new SolidColorBrush(Color.FromArgb(255, 110, 90, 50)), new SolidColorBrush(Color.FromArgb(255, 100, 50, 50)) };

        private void dt_grid1_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row != null)
            {
                try
                {
                    // For example, count 2 picks brush 2, count 4 picks brush 1 and count 9 picks
                    // brush 0. A DBNull or non-Int64 count throws, and the catch leaves the
                    // default background.
                    if ((Int64)((DataRowView)e.Row.DataContext).Row["count"] <= 2)
                    {
                        e.Row.Background = grid1_brushes[2];
                    }
                    else if ((Int64)((DataRowView)e.Row.DataContext).Row["count"] <= 5)
                    {
                        e.Row.Background = grid1_brushes[1];
                    }
                    else
                        e.Row.Background = grid1_brushes[0];
                }
                catch { }
            }
        }

        private void btn_category_edit_Click(object sender, RoutedEventArgs e)
        {
            // The editor is centred over this window and shown modally with this window as owner.
            // The tree is then rebuilt without passing category_id, so the earlier category is not
            // selected again.
            cat_editor _cat_editor = new cat_editor(__utills);
            _cat_editor.Top = this.Top + (this.Height / 2) - (_cat_editor.Height / 2);
            _cat_editor.Left = this.Left + (this.Width / 2) - (_cat_editor.Width / 2);
            this.ShowInTaskbar = false;
            _cat_editor.Owner = this;
            _cat_editor.ShowDialog();
            this.ShowInTaskbar = true;
            FillCategories(TreeView1, null, 0);
        }

        /// <summary>
        /// row_ds is the full, unfiltered result of the last UpdateStock; __ds is its schema-only
        /// clone, which ApplyFilter fills and which both the grid and the export read.
        /// </summary>
        public DataSet row_ds;
        DataSet __ds;
        /// <summary>
        /// Columns searched by the free-text box; a row passes if any one of them contains the
        /// text.
        /// </summary>
        private static string[] check_rows = new string[] { "part_name", "description", "body", "body_code", "category_name", "box_name", "value" };
        /// <summary>
        /// Rebuilds __ds from row_ds with the four field filters and the free-text filter applied.
        /// An empty stock_id means "keep the current selection", so the selected row's id is read
        /// before the rows are cleared. index stays -1 if that row does not survive the filter, and
        /// the selection is then cleared.
        /// </summary>
        void ApplyFilter(string stock_id)
        {
            int index = -1;
            string txt = txt_filter.Text.ToLower();

            if (stock_id == "" && dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0)
            {
                DataRow r = ((System.Data.DataRowView)(dt_grid1.SelectedCells[0].Item)).Row;
                stock_id = r["stock_id"].ToString();
            }
            
            try
            {
                __ds.Tables[0].Rows.Clear();
                int j = 0;
                if (row_ds != null && row_ds.Tables.Count > 0 && row_ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < row_ds.Tables[0].Rows.Count; i++)
                    {
                        DataRow s_row = row_ds.Tables[0].Rows[i];
                        bool b = true;
                        // All four field filters must match. Each is a trimmed, case-insensitive
                        // substring test, and an empty filter matches every row because
                        // IndexOf("") is 0.
                        if (!CheckField(s_row, "category_name", flt_category.Text))
                            b = false;
                        if (!CheckField(s_row, "box_name", flt_location.Text))
                            b = false;
                        if (!CheckField(s_row, "value", flt_value.Text))
                            b = false;
                        if (!CheckField(s_row, "body", flt_pkg.Text))
                            b = false;

                        // txt is not trimmed, so a filter of only spaces counts as non-empty here;
                        // the search then uses the trimmed, empty text, and every row passes.
                        if(b && txt != "")
                        {
                            b = false;
                            for(int k = 0; k < check_rows.Length; k++)
                            {
                                string rowtext = s_row[check_rows[k]].ToString();
                                if(rowtext.ToLower().IndexOf(txt_filter.Text.Trim().ToLower()) != -1)
                                {
                                    b = true;
                                    break;
                                }
                            }
                        }
                        if (b)
                        {
                            // j counts only the rows that are kept, so index is the row's position
                            // within the filtered table.
                            if(s_row["stock_id"].ToString() == stock_id)
                            {
                                index = j;
                            }
                            j++;
                            __ds.Tables[0].ImportRow(s_row);
                        }
                    }
                    dt_grid1.ItemsSource = __ds.Tables[0].DefaultView;
                }
                else
                {
                    dt_grid1.ItemsSource = null;
                }
            }
            catch(Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
            // Runs after the try as well, so a failed rebuild leaves no row selected.
            dt_grid1.SelectedIndex = index;
        }

        /// <summary>
        /// For example, a cell "0805 " and a filter " 08" compare "0805" with "08", find it at
        /// position 0, and return true. A DBNull cell becomes "" and matches only an empty filter.
        /// </summary>
        private bool CheckField(DataRow s_row, string col, string text)
        {
            if (s_row[col].ToString().Trim().ToLower().IndexOf(text.Trim().ToLower()) == -1)
                return false;
            return true;
        }

        private void txt_filter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The expander header turns lime when any of the four field filters holds text, so the
            // filters still show as active while it is collapsed; txt_filter itself is not
            // counted.
            string s = flt_pkg.Text.Trim() + flt_location.Text.Trim() + flt_category.Text.Trim() + flt_value.Text.Trim();
            if (s != "")
                exp_filters.Foreground = System.Windows.Media.Brushes.Lime;
            else
                exp_filters.Foreground = System.Windows.Media.Brushes.White;
            ApplyFilter("");
        }

        /// <summary>
        /// Passed by ref into the component editor. UpdBodyCodes rebuilds it from the database
        /// after the editor closes.
        /// </summary>
        SortedDictionary<Int64, String> pairs = new SortedDictionary<long, string>();
        private void btn_parts_Click(object sender, RoutedEventArgs e)
        {
            // After the modal editor closes, the body codes are rebuilt first, then the tree with
            // the last category selected, then the stock list, because UpdateStock reads pairs.
            frm_component_editor _frm_component_editor = new frm_component_editor(__utills, ref pairs);
            this.ShowInTaskbar = false;
            _frm_component_editor.Owner = this;
            _frm_component_editor.ShowDialog();
            this.ShowInTaskbar = true;
            UpdBodyCodes();
            FillCategories(TreeView1, null, 0, category_id);
            UpdateStock();
        }

        private void dt_grid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click on a part row takes the same path as the decrement menu item.
            mi_stock_Click(mi_stock_dec, null);
        }

        /// <summary>
        /// Builds the WHERE clause from the selected node. -1 applies no filter, 0 selects category
        /// 0 only, and any other id adds its subcategories. For example, if GetSubCategories(3)
        /// returned "7 9", the clause is "where category_id in (7, 9, 3)". If anything throws,
        /// including a missing selection, row_ds becomes null, and ApplyFilter then unbinds the
        /// grid.
        /// </summary>
        void UpdateStock(string stock_id = "")
        {
            try
            {
                string add = "";
                int category = (int)(Int64)((TreeViewItem)TreeView1.SelectedItem).Tag;
                if (category != -1)
                {
                    string subtree = category.ToString();
                    if(category != 0)
                        subtree = (__utills.GetSubCategories(category) + " " + category.ToString()).Trim();
                    subtree = subtree.Replace(" ", ", ");

                    add = "  where category_id in (" + subtree + ")";
                }
                category_id = category;

                string sql;
                DataSet ds = null;
                sql = "select * from v_stock_parts" + add;
                
                ds = __utills.da.GetDS(sql);

                // Replaces each row's body_code with the joined codes for its pb_id; a row whose
                // pb_id has no entry keeps the value from the view.
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow row = ds.Tables[0].Rows[i];
                    if (pairs.ContainsKey((Int64)row["pb_id"]))
                    {
                        string str = pairs[(Int64)row["pb_id"]];
                        row["body_code"] = str;
                    }
                }

                row_ds = ds;
                // Clone copies only the schema, so __ds starts empty, and ApplyFilter imports the
                // visible rows into it.
                __ds = ds.Clone();
            }
            catch(Exception e)
            {
                System.Console.WriteLine(e.Message);
                row_ds = null;
            }

            // The argument is compared with stock_id in ApplyFilter to reselect a row.
            ApplyFilter(stock_id);
        }
        /// <summary>
        /// Selecting a part row loads its documents into the second grid; when no item was added,
        /// the document grid is emptied. Failures are ignored.
        /// </summary>
        private void dt_grid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (e.AddedItems.Count > 0)
                {
                    if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0)
                    {
                        DataRow r = ((System.Data.DataRowView)(dt_grid1.SelectedCells[0].Item)).Row;
                        string part_id = r["part_id"].ToString();
                        FillDocs(part_id);
                    }
                }
                else
                    dt_grid3.ItemsSource = null;
            }catch
            {
            }
            
        }

        /// <summary>
        /// Adds a path_short column for display. A doc_type 0 entry whose file extension is found
        /// in utills.img_ext is relabelled in memory as type 3 "Image". FileInfo.Extension keeps
        /// the dot and is lowercased here, so img_ext entries must use the same form, such as
        /// ".png". Non-zero types show the shortened URL from short_url, and type 0 shows the full
        /// path.
        /// </summary>
        void FillDocs(string part_id)
        {
            string sql = "select * from v_docs where part_id=" + part_id;
            DataSet ds = __utills.da.GetDS(sql);
            ds.Tables[0].Columns.Add("path_short", typeof(string));
            foreach (DataRow r in ds.Tables[0].Rows)
            {
                try
                {
                    if (r["doc_type"].ToString() == "0")
                    {
                        string path = r["path"].ToString();
                        FileInfo fi = new FileInfo(path);
                        string ext = fi.Extension.ToLower();
                        for (int i = 0; i < utills.img_ext.Length; i++)
                        {
                            if (utills.img_ext[i] == ext)
                            {
                                r["doc_type"] = 3;
                                r["type_name"] = "Image";
                                break;
                            }
                        }
                    }
                }
                catch { }

                if ((Int64)r["doc_type"] != 0)
                {
                    r["path_short"] = utills.short_url(r["path"].ToString());
                }
                else
                    r["path_short"] = r["path"].ToString();
            }
            dt_grid3.ItemsSource = ds.Tables[0].DefaultView;
        }

        private void dt_grid3_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Brushes indexed by doc_type 0 to 3, with types 2 and 3 sharing a colour. An index
            // outside 0 to 3 throws inside the try and keeps the default background.
            SolidColorBrush[] brushes = new SolidColorBrush[] {
                new SolidColorBrush(Color.FromRgb(64, 64, 80)), new SolidColorBrush(Color.FromRgb(80, 64, 64)), new SolidColorBrush(Color.FromRgb(64, 80, 64)), new SolidColorBrush(Color.FromRgb(64, 80, 64)) };

            Int64 doc_type = (Int64)((System.Data.DataRowView)(e.Row.Item)).Row["doc_type"];
            try
            {
                e.Row.Background = brushes[doc_type];
            }
            catch { }
            
        }

        /// <summary>
        /// Only double-clicks on a text cell open the document. Types 0 and 3 store paths relative
        /// to DocDir, and other types are passed to Process.Start as stored. A failure to start is
        /// ignored.
        /// </summary>
        private void dt_grid3_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dt_grid3.SelectedCells != null && dt_grid3.SelectedCells.Count > 0 && e.OriginalSource is TextBlock)
            {
                DataRow r = ((System.Data.DataRowView)(dt_grid3.SelectedCells[0].Item)).Row;
                string f = r["path"].ToString();
                string t = r["doc_type"].ToString();

                if (t == "0" || t == "3")
                    f = __utills.DocDir + "\\" + f;

                try
                {
                    System.Diagnostics.Process.Start(f);
                }
                catch { }
            }
        }

        /// <summary>
        /// Enables the stock menu items only when the selected row has a non-zero stock_id; no
        /// selection, a failed cast or an id of 0 leaves them disabled.
        /// </summary>
        private void p_parts_Loaded(object sender, RoutedEventArgs e)
        {
            Int64 id = 0;
            try
            {
                if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0)
                {
                    DataRow r = ((System.Data.DataRowView)(dt_grid1.SelectedCells[0].Item)).Row;
                    id = (Int64)r["stock_id"];
                }
            }
            catch { }
            bool b = (id != 0);
            mi_stock_dec.IsEnabled = b;
            mi_stock_inc.IsEnabled = b;
            mi_stock_delete.IsEnabled = b;
            mi_box_selector.IsEnabled = b;
            mi_change_value.IsEnabled = b;
        }

        /// <summary>
        /// Shared by the increment and decrement items; passing mi_stock_inc as sender chooses the
        /// increment mode of the dialog. A result of 0 changes nothing, and any other result goes
        /// to ChangeStock, after which the same row is selected again.
        /// </summary>
        private void mi_stock_Click(object sender, RoutedEventArgs e)
        {
            try {
                if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0)
                    {
                        DataRow r = ((System.Data.DataRowView)(dt_grid1.SelectedCells[0].Item)).Row;
                    
                    Int64 box_id = (Int64)r["box_id"];
                    Int64 body_id = (Int64)r["pb_id"];
                    Int64 value_id = (Int64)r["value_id"];
                    string value = r["value"].ToString();
                    Int64 result = frm_dialog.ShowStockDialog(false, this, __utills, value, 1, sender == mi_stock_inc);
                    if(result != 0)
                    {
                        __utills.ChangeStock(box_id, body_id, result, value_id);
                        UpdateStock(r["stock_id"].ToString());
                    }
                }
            }catch { return; }
        }

        private void mi_box_selector_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0)
                {
                    DataRow r = ((System.Data.DataRowView)(dt_grid1.SelectedCells[0].Item)).Row;

                    Int64 box_id = (Int64)r["box_id"];
                    Int64 body_id = (Int64)r["pb_id"];
                    Int64 value_id = (Int64)r["value_id"];
                    // -1 means no new box was chosen, and nothing is moved.
                    Int64 new_box_id = frm_dialog.ShowBoxSelectorDialog(box_id, this, __utills);
                    if (new_box_id != -1)
                    {
                        __utills.ChangeStockBox(box_id, new_box_id, body_id, value_id);
                        UpdateStock(r["stock_id"].ToString());
                    }
                }
            }
            catch { return; }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            frm_dialog.ShowLocationEditor(this, __utills);
            // Reloads the stock list without an id, so ApplyFilter keeps whichever row is
            // currently selected.
            UpdateStock();
        }

        private void mi_change_value_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0)
                {
                    DataRow r = ((System.Data.DataRowView)(dt_grid1.SelectedCells[0].Item)).Row;

                    Int64 stock_id = (Int64)r["stock_id"];
                    Int64 value_id = (Int64)r["value_id"];
                    Int64 body_id = (Int64)r["pb_id"];
                    // The current value text is read from the database by value_id and saved only
                    // when the input dialog returns true.
                    string value = __utills.GetValueString(value_id);
                    if (frm_dialog.ShowInputTextDialog(ref value, this, "Value:", "Enter component value", "Component value"))
                    {
                        __utills.UpdateComponentStockValue(stock_id, value);
                        UpdateStock(stock_id.ToString());
                    }
                }
            }
            catch { return; }
        }

        /// <summary>
        /// Esc collapses the filter panel. Ctrl+P opens the parts editor, Ctrl+F focuses the
        /// search, and Ctrl with numeric keypad plus or minus changes stock. Modifiers must equal
        /// Control exactly, so Ctrl+Shift does not trigger these.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && exp_filters.IsExpanded)
            {
                exp_filters.IsExpanded = false;
                txt_filter.Focus();
            }
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                if(e.Key == Key.P)
                {
                    btn_parts_Click(null, null);
                }
                if(e.Key == Key.F)
                {
                    txt_filter.Focus();
                    txt_filter.SelectAll();
                }
                if(e.Key == Key.Add)
                {
                    mi_stock_Click(mi_stock_inc, null);
                }
                if (e.Key == Key.Subtract)
                {
                    mi_stock_Click(mi_stock_dec, null);
                }
            }
            // With Alt held, Enter arrives as Key.System, and the real key is in SystemKey; it
            // switches between maximized and normal.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Alt && e.Key == Key.System && e.SystemKey == Key.Enter)
            {
                if (this.WindowState != System.Windows.WindowState.Maximized)
                {
                    this.WindowState = System.Windows.WindowState.Maximized;
                }
                else
                {
                    this.WindowState = System.Windows.WindowState.Normal;
                }
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Minimized is never saved, so LoadGUI never restores the window minimized.
            if (this.WindowState != System.Windows.WindowState.Minimized)
            {
                int state = (int)this.WindowState;
                __utills.SaveSettings("w_state.main", state);
            }
        }

        /// <summary>
        /// Asks for confirmation before deleting. UpdateStock then calls ApplyFilter(""), which
        /// still reads the deleted row's stock_id from the grid, finds no match and clears the
        /// selection.
        /// </summary>
        private void mi_delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0)
                {
                    DataRow r = ((System.Data.DataRowView)(dt_grid1.SelectedCells[0].Item)).Row;

                    Int64 stock_id = (Int64)r["stock_id"];
                    if (stock_id != 0)
                    {
                        if (WinForms.MessageBox.Show("Are you sure to delete?", utills.AppName, WinForms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                        {
                            __utills.DeleteFromStock(stock_id);
                            UpdateStock();
                        }
                    }
                }
            }
            catch { return; }
        }

        /// <summary>
        /// Clears only the four field filters; the free-text box keeps its text.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            flt_category.Text = "";
            flt_location.Text = "";
            flt_pkg.Text = "";
            flt_value.Text = "";
            ApplyFilter("");
            exp_filters.IsExpanded = false;
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            exp_filters.IsExpanded = false;
        }

        private void btn_tools_Click(object sender, RoutedEventArgs e)
        {
            p_tools.IsOpen = true;
        }

        private void btn_import_Click(object sender, RoutedEventArgs e)
        {
            WinForms.OpenFileDialog d = new WinForms.OpenFileDialog();
            d.Filter = "CSV Files (*.csv)|*.csv|Text Files (*.txt)|*.txt";
            if(d.ShowDialog() == WinForms.DialogResult.OK)
            {
                ShowInTaskbar = true;
                Visibility = Visibility.Hidden;
                __utills.DBImport(d.FileName, this);
                UpdBodyCodes();
                FillCategories(TreeView1, null, 0, category_id);
                UpdateStock();
                Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Column widths are saved inside one Begin/Commit pair under keys by column index,
        /// "gui.mainwindow.col.N", so reordering the columns changes which width each column gets
        /// back. Backup errors are ignored so that closing goes ahead.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            __utills.da.Begin();
            for (int i = 0; i < dt_grid1.Columns.Count; i++)
            {
                DataGridColumn c = dt_grid1.Columns[i];
                string c_name = "gui.mainwindow.col." + i.ToString();
                double d = c.ActualWidth;
                __utills.SaveSettings(c_name, d.ToString("0.0"));
            }
            __utills.da.Commit();
            try
            {
                __utills.DBBackup(false);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Each column's current width is the default, formatted "0.0"; the saved text is parsed in
        /// the same current culture, and a parse failure leaves the width unchanged.
        /// </summary>
        private void LoadGUI()
        {
            for (int i = 0; i < dt_grid1.Columns.Count; i++)
            {
                DataGridColumn c = dt_grid1.Columns[i];
                string c_name = "gui.mainwindow.col." + i.ToString();
                double d = c.ActualWidth;

                try
                {
                    d = double.Parse(__utills.ReadSettings(c_name, d.ToString("0.0")));
                    c.Width = d;
                }catch(Exception)
                {
                }
            }
            // The stored integer is cast straight to WindowState: 0 is Normal and 2 is Maximized.
            this.WindowState = (System.Windows.WindowState)__utills.ReadSettings("w_state.main", 0);
        }

        private void btn_backup_Click(object sender, RoutedEventArgs e)
        {
            __utills.DBBackup(true);
        }

        private void btn_about_Click(object sender, RoutedEventArgs e)
        {
            p_about.IsOpen = true;
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            p_about.IsOpen = false;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens a fixed address rather than e.Uri.
            System.Diagnostics.Process.Start("http://devsite.example");
        }

        /// <summary>
        /// Exports only the rows that are visible after filtering, from __ds. Fields are separated
        /// by ';', any ';' inside a value becomes ',', the CRLF-joined body codes become commas,
        /// and each line ends with ';'. For example: "R1;0805,0603;Resistor;Passive;10k;SMD;12;Box
        /// 3;". The file is written in Windows code page 1251, and write errors are shown in a
        /// message box.
        /// </summary>
        private void btn_export_Click(object sender, RoutedEventArgs e)
        {
            if (__ds != null && __ds.Tables.Count > 0 && __ds.Tables[0].Rows.Count > 0)
            {
                WinForms.SaveFileDialog d = new WinForms.SaveFileDialog();
                d.Filter = "CSV Files (*.csv)|*.csv|Text Files (*.txt)|*.txt";
                if (d.ShowDialog() == WinForms.DialogResult.OK)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < __ds.Tables[0].Rows.Count; i++)
                    {
                        try
                        {
                            DataRow r = __ds.Tables[0].Rows[i];
                            // Only the last backslash-separated part of the box path is exported,
                            // e.g. "Shelf\\Box 3" gives "Box 3". An empty name, as on a part body
                            // with no stock, gives an empty box.
                            string[] p = r["box_name"].ToString().Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                            string box = p.Length > 0 ? p[p.Length - 1].Trim() : "";
                            string line = r["part_name"].ToString().Replace(';', ',') + ";" + r["body_code"].ToString().Replace(';', ',').Replace("\r\n", ",") + ";" + 
                                          r["description"].ToString().Replace(';', ',') + ";" + r["category_name"].ToString().Replace(';', ',') + ";" + r["value"].ToString().Replace(';', ',') + ";" + 
                                          r["body"].ToString().Replace(';', ',') + ";" + r["count"].ToString().Replace(';', ',') + ";" + box.Replace(';', ',') + ";";
                            sb.AppendLine(line);
                        }
                        catch
                        { 

                        }
                    }
                    try{
                        System.IO.File.WriteAllText(d.FileName, sb.ToString(), Encoding.GetEncoding(1251));
                    }catch(Exception exc)
                    {
                        System.Windows.Forms.MessageBox.Show(exc.Message, utills.AppName);
                    }
                }
            }
        }
    }
}
