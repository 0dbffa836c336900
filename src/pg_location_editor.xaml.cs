/*
 * Edits a two-level storage layout: dt_grid1 lists warehouses and dt_grid2 lists the boxes of the
 * selected warehouse, both loaded as DataViews from SQL run through __utills.da.GetDS. Selecting a
 * warehouse reloads the box grid. Context-menu and double-click handlers add, rename, delete or
 * move entries through __utills and then reload the affected grid. Edit and delete items are
 * enabled only while a row with a non-zero id is selected, and every reload disables them again.
 * Most handlers swallow exceptions and leave the grids as they were; warehouse deletion shows the
 * error message instead.
 */
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace bom_manager {
  /// <summary>
  /// Interaction logic for pg_location_editor.xaml
  /// </summary>
  public partial class pg_location_editor : Page {
    utills __utills;
    Window wnd;
    /// <summary>
    /// Starts at 0 and is set to -1 only by Button_Close; nothing in this page writes a selected
    /// location into it.
    /// </summary>
    public long Value { get; set; }

    /// <summary>
    /// Loads the boxes whose warehouse_id matches, sorted by name, with the id placed in the query
    /// text as a quoted literal. Replacing ItemsSource drops the box selection, so the box edit and
    /// delete items are disabled to match.
    /// </summary>
    private void FillBox(long ware_id) {
      string sql_q = "SELECT box_id, box_name FROM tbl_boxes where warehouse_id='" + ware_id.ToString() + "' order by box_name";
      DataSet ds_tmp = __utills.da.GetDS(sql_q);
      dt_grid2.ItemsSource = ds_tmp.Tables[0].DefaultView;
      mi_box_delete.IsEnabled = false;
      mi_box_edit.IsEnabled = false;
    }

    /// <summary>
    /// Reloading the warehouses loses the warehouse selection, so the box grid is emptied and all
    /// edit and delete items stay disabled until a row is chosen again.
    /// </summary>
    private void FillForm() {
      string sql_q = "SELECT warehouse_id, warehouse_name FROM tbl_warehouse;";
      DataSet ds_tmp = __utills.da.GetDS(sql_q);
      dt_grid1.ItemsSource = ds_tmp.Tables[0].DefaultView;
      dt_grid2.ItemsSource = null;
      mi_wh_delete.IsEnabled = false;
      mi_wh_edit.IsEnabled = false;
      mi_box_delete.IsEnabled = false;
      mi_box_edit.IsEnabled = false;
    }

    public pg_location_editor(utills utills, Window parent) {
      InitializeComponent();
      wnd = parent;
      __utills = utills;
      Value = 0;
      FillForm();
    }

    private void lbtn_edit_MouseUp(object sender, MouseButtonEventArgs e) {
    }

    /// <summary>
    /// Accepts the dialog with Value unchanged.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e) {
      wnd.DialogResult =true;
      wnd.Close();
    }

    private void Button_Close(object sender, RoutedEventArgs e) {
      Value = -1;
      wnd.DialogResult = false;
      wnd.Close();
    }

    /// <summary>
    /// Re-evaluated each time the menu opens, from the row of the first selected cell. A
    /// warehouse_id of 0, an item that is not a DataRowView, or a failed cast leaves both items
    /// disabled.
    /// </summary>
    private void dt_grid1_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
      mi_wh_delete.IsEnabled = false;
      mi_wh_edit.IsEnabled = false;
      try {
        if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0) {
          DataRow dr = (dt_grid1.SelectedCells[0].Item as DataRowView).Row;
          long ware_id = (long)dr["warehouse_id"];
          mi_wh_delete.IsEnabled = (ware_id != 0);
          mi_wh_edit.IsEnabled = (ware_id != 0);
        }
      } catch { }
    }

    private void dt_grid1_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      try {
        if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0) {
          DataRow dr = (dt_grid1.SelectedCells[0].Item as DataRowView).Row;
          long ware_id = (long)dr["warehouse_id"];
          FillBox(ware_id);
        }
      } catch {
      }
    }

    private void dt_grid2_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      mi_box_delete.IsEnabled = false;
      mi_box_edit.IsEnabled = false;
      try {
        if (dt_grid2.SelectedCells != null && dt_grid2.SelectedCells.Count > 0) {
          DataRow dr = (dt_grid2.SelectedCells[0].Item as DataRowView).Row;
          long box_id = (long)dr["box_id"];
          mi_box_delete.IsEnabled = (box_id != 0);
          mi_box_edit.IsEnabled = (box_id != 0);
        }
      } catch { }
    }

    /// <summary>
    /// After a confirmed deletion, the box grid is reloaded only when a warehouse row is selected,
    /// using that warehouse's id.
    /// </summary>
    private void mi_box_delete_Click(object sender, RoutedEventArgs e) {
      try {
        if (dt_grid2.SelectedCells != null && dt_grid2.SelectedCells.Count > 0) {
          DataRow dr = (dt_grid2.SelectedCells[0].Item as DataRowView).Row;
          long box_id = (long)dr["box_id"];
          if (MessageBox.Show("Are you sure to delete?", utills.AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
            __utills.DeleteBox(box_id);

            if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0) {
              dr = (dt_grid1.SelectedCells[0].Item as DataRowView).Row;
              long ware_id = (long)dr["warehouse_id"];
              FillBox(ware_id);
            }
          }
        }
      } catch { }
    }

    /// <summary>
    /// ware_id stays 0 when no warehouse is selected, so the reload after renaming then lists boxes
    /// with warehouse_id 0. The current name is read fresh from tbl_boxes to prefill the dialog. If
    /// that row is gone, Rows[0] throws and the catch leaves everything unchanged.
    /// </summary>
    private void mi_box_edit_Click(object sender, RoutedEventArgs e) {
      long ware_id = 0;
      if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0) {
        DataRow dr = (dt_grid1.SelectedCells[0].Item as DataRowView).Row;
        ware_id = (long)dr["warehouse_id"];
      }
      if (dt_grid2.SelectedCells != null && dt_grid2.SelectedCells.Count > 0) {
        DataRow dr = (dt_grid2.SelectedCells[0].Item as DataRowView).Row;
        long box_id = (long)dr["box_id"];
        try {
          string sql_q = "select box_name from tbl_boxes where box_id='" + box_id.ToString() + "'";
          DataSet ds_tmp = __utills.da.GetDS(sql_q);
          string cur_name = ds_tmp.Tables[0].Rows[0][0].ToString();
          if (frm_dialog.ShowInputTextDialog(ref cur_name, this.wnd, "Box name:", "Enter new box name", "Box - edit")) {
            __utills.EditBox(cur_name, box_id);
            FillBox(ware_id);
          }
        }
        catch { }
      }
    }

    /// <summary>
    /// A box can only be created under a selected warehouse; the dialog starts empty and its text
    /// goes to AddBox as entered.
    /// </summary>
    private void mi_box_new_Click(object sender, RoutedEventArgs e) {
      if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0) {
        DataRow dr = (dt_grid1.SelectedCells[0].Item as DataRowView).Row;
        long ware_id = (long)dr["warehouse_id"];
        try {
          string cur_name = "";
          if (frm_dialog.ShowInputTextDialog(ref cur_name, this.wnd, "Box name:", "Enter new box name", "New box")) {
            __utills.AddBox(cur_name, ware_id);
            FillBox(ware_id);
          }
        }
        catch { }
      }
    }

    private void mi_wh_new_Click(object sender, RoutedEventArgs e) {
      try {
        string cur_name = "";
        if (frm_dialog.ShowInputTextDialog(ref cur_name, this.wnd, "Warehouse name:", "Enter new warehouse name", "New warehouse")) {
          __utills.AddWarehouse(cur_name);
          FillForm();
        }
      }
      catch { }
    }

    /// <summary>
    /// Unlike most handlers here, failures are shown to the user in a message box.
    /// </summary>
    private void mi_wh_delete_Click(object sender, RoutedEventArgs e) {
      try {
        if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0) {
          DataRow dr = (dt_grid1.SelectedCells[0].Item as DataRowView).Row;
          long ware_id = (long)dr["warehouse_id"];
          if (MessageBox.Show("Are you sure to delete?", utills.AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
            __utills.DeleteWarehouse(ware_id);
            FillForm();
          }
        }
      }
      catch (System.Exception ex) { MessageBox.Show(ex.Message, utills.AppName); }
    }

    /// <summary>
    /// FillForm clears the warehouse selection and the box grid, so FillBox runs afterwards to show
    /// the renamed warehouse's boxes again, even though no warehouse row is selected.
    /// </summary>
    private void mi_wh_edit_Click(object sender, RoutedEventArgs e) {
      long ware_id = 0;
      if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0) {
        DataRow dr = (dt_grid1.SelectedCells[0].Item as DataRowView).Row;
        ware_id = (long)dr["warehouse_id"];
        try {
          string sql_q = "select warehouse_name from tbl_warehouse where warehouse_id='" + ware_id.ToString() + "'";
          DataSet ds_tmp = __utills.da.GetDS(sql_q);
          string cur_name = ds_tmp.Tables[0].Rows[0][0].ToString();
          if (frm_dialog.ShowInputTextDialog(ref cur_name, this.wnd, "Warehouse name:", "Enter new warehouse name", "Warehouse - edit")) {
            __utills.EditWarehouse(cur_name, ware_id);
            FillForm();
            FillBox(ware_id);
          }
        }
        catch { }
      }
    }
    /// <summary>
    /// Double-click reuses the menu handlers, which read only the grid selections and so accept a
    /// null sender and null arguments.
    /// </summary>
    private void dt_grid1_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
      mi_wh_edit_Click(null, null);
    }
    private void dt_grid2_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
      mi_box_edit_Click(null, null);
    }
    /// <summary>
    /// sender is a menu item built in mi_move_SubmenuOpened, whose Tag holds the target warehouse
    /// id as a long.
    /// </summary>
    private void mi_move_to_Click(object sender, RoutedEventArgs e) {
      try {
        if (dt_grid2.SelectedCells != null && dt_grid2.SelectedCells.Count > 0) {
          DataRow dr = (dt_grid2.SelectedCells[0].Item as DataRowView).Row;
          long box_id = (long)dr["box_id"];
          long new_wh_id = (long)((MenuItem)sender).Tag;
          if (MessageBox.Show("Confirm moving box to "+((MenuItem)sender).Header +"?", utills.AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
            __utills.MoveBox(box_id, new_wh_id);

            // Changing SelectedIndex raises dt_grid1_SelectionChanged, which calls FillBox.
            // Selecting the target warehouse therefore loads its boxes into dt_grid2, where the
            // second loop can find and scroll to the moved box. Index 0 is the fallback when the
            // target is not listed.
            dt_grid1.SelectedIndex = 0;
            for (int i=0; i< dt_grid1.Items.Count; i++) {
              if ((long)((DataRowView)dt_grid1.Items[i]).Row["warehouse_id"] == new_wh_id) {
                dt_grid1.SelectedIndex = i;
                break;
              }
            }
            for (int i = 0; i < dt_grid2.Items.Count; i++) {
              if ((long)((DataRowView)dt_grid2.Items[i]).Row["box_id"] == box_id) {
                dt_grid2.SelectedIndex = i;
                dt_grid2.ScrollIntoView(dt_grid2.Items[i]);
                break;
              }
            }

          }
        }
      }
      catch { }
    }

    /// <summary>
    /// Rebuilt on every opening from the table, listing every warehouse except the selected one.
    /// The XAML placeholder item keeps this a submenu header so the event can fire; it is put back
    /// whenever no other warehouse is listed.
    /// </summary>
    private void mi_move_SubmenuOpened(object sender, RoutedEventArgs e) {
      mi_move.Items.Clear();
      long ware_id = 0;
      if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0) {
        DataRow dr = (dt_grid1.SelectedCells[0].Item as DataRowView).Row;
        ware_id = (long)dr["warehouse_id"];
        try {
          string sql_q = "select warehouse_name, warehouse_id from tbl_warehouse where warehouse_id<>'" + ware_id.ToString() + "'";
          DataSet ds_tmp = __utills.da.GetDS(sql_q);
          for (int i = 0; i < ds_tmp.Tables[0].Rows.Count; i++) {
            MenuItem mi = new MenuItem();
            mi.Header = ds_tmp.Tables[0].Rows[i]["warehouse_name"].ToString();
            // Stored as a boxed long because mi_move_to_Click unboxes it with a (long) cast;
            // another numeric type would throw there and be swallowed.
            mi.Tag = (long)ds_tmp.Tables[0].Rows[i]["warehouse_id"];
            mi.Click += mi_move_to_Click;
            mi_move.Items.Add(mi);
          }
        } catch { }
      }
      if (mi_move.Items.Count == 0) mi_move.Items.Add(new MenuItem() { Header = "..." });
    }
  }
}
