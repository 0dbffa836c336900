/*
 * Lets the user pick a storage box inside a dialog, first by choosing a warehouse and then a box
 * within that warehouse. FillForm looks up which warehouse holds the requested box, fills the
 * warehouse list, and then calls FillBox to list that warehouse's boxes with the requested one
 * preselected. Value follows the selected box id and is -1 when no box is selected or the dialog
 * is cancelled. Confirming stores the box in the "last_box" setting, which seeds the form the next
 * time it is opened with box id 0.
 */
using System.Windows.Controls;
using System.Data;

namespace bom_manager
{
    public partial class pg_box_selector : Page
    {
        utills __utills;
        System.Windows.Window wnd;
        public long Value {get;set;}
        
        void FillBox(long box_id, long ware_id)
        {
            string sql = "SELECT box_id, box_name FROM tbl_boxes where warehouse_id='" + ware_id.ToString() + "' order by box_name";
            DataSet d = __utills.da.GetDS(sql);
            cb_box.Items.Clear();
            for (int i = 0; i < d.Tables[0].Rows.Count; i++)
            {
                DataRow r = d.Tables[0].Rows[i];
                // Unboxing with (long) requires the column to come back as a 64-bit integer; any
                // other numeric type throws InvalidCastException.
                bool _selected = ((long)r["box_id"] == box_id);
                cb_box.Items.Add(new ComboBoxItem
                {
                    Content = r["box_name"].ToString(),
                    Tag = (long)r["box_id"],
                    IsSelected = _selected
                });
            }
            // When box_id matches no row, for example 0 after a warehouse change, the first box is
            // selected; an empty list leaves SelectedIndex at -1.
            if (cb_box.Items.Count > 0 && cb_box.SelectedIndex == -1) { cb_box.SelectedIndex = 0; }
        }
        
        void FillForm(long box_id)
        {
            string sql = "SELECT warehouse_id FROM tbl_boxes where box_id='" + box_id.ToString() + "'";
            DataSet d = __utills.da.GetDS(sql);

            long ware_id = 0;
            // An unknown box leaves ware_id at 0, so no warehouse is preselected unless one has id
            // 0.
            if (d.Tables[0].Rows.Count > 0) { ware_id = (long)d.Tables[0].Rows[0][0]; }

            sql = "SELECT warehouse_id, warehouse_name FROM tbl_warehouse";
            d = __utills.da.GetDS(sql);
            cb_warehouse.Items.Clear();
            for (int i = 0; i < d.Tables[0].Rows.Count; i++)
            {
                DataRow r = d.Tables[0].Rows[i];
                bool _selected = ((long)r["warehouse_id"] == ware_id);
                cb_warehouse.Items.Add(new ComboBoxItem
                {
                    Content = r["warehouse_name"].ToString(),
                    Tag = (long)r["warehouse_id"],
                    IsSelected = _selected
                });
            }

            // Called after the warehouse loop so the requested box is selected last, even if
            // selecting a warehouse already refilled the boxes through
            // cb_warehouse_SelectionChanged with box id 0.
            FillBox(box_id, ware_id);
        }

        public pg_box_selector(utills utills, System.Windows.Window parent, long box_id)
        {
            InitializeComponent();

            wnd = parent;
            __utills = utills;
            this.Value = box_id;

            // A box id of 0 means none was given, so the form opens on the last confirmed box, or
            // on box 0 if that setting is missing.
            if (box_id == 0) { box_id = __utills.ReadSettings("last_box", 0); }

            FillForm(box_id);
            cb_warehouse.Focus();
        }

        private void lbtn_edit_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            frm_dialog.ShowLocationEditor(wnd, __utills);
            // Reloads both lists because the editor may have added or removed warehouses and
            // boxes; it reopens on the saved last box, not on the current selection.
            FillForm(__utills.ReadSettings("last_box", 0));
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (cb_box.SelectedValue != null)
            {
                // The id is narrowed to int before saving.
                __utills.SaveSettings("last_box", (int)(long)((ComboBoxItem)cb_box.SelectedValue).Tag);
            }

            // The dialog still returns true when no box is selected, so callers must treat a Value
            // of -1 as no choice.
            if (cb_box.SelectedValue != null)
            {Value = (long)((ComboBoxItem)cb_box.SelectedValue).Tag;}
            else { Value = -1; }
            wnd.DialogResult = true;
            wnd.Close();
        }
        
        private void Button_Close(object sender, System.Windows.RoutedEventArgs e)
        {
            Value = -1;
            wnd.DialogResult = false;
            wnd.Close();
        }

        /// <summary>
        /// A new warehouse reloads its boxes with box id 0, so FillBox selects that warehouse's
        /// first box.
        /// </summary>
        private void cb_warehouse_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cb_warehouse.SelectedValue != null)
            {FillBox(0, (long)((ComboBoxItem)cb_warehouse.SelectedValue).Tag);}
            else { FillBox(0, 0); }
        }

        private void cb_box_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cb_box.SelectedValue != null)
            { Value = (long)((ComboBoxItem)cb_box.SelectedValue).Tag; }
            else { Value = -1; }
        }

        private void lbtn_add_box_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string name = "";
            if (cb_warehouse.SelectedValue == null) { return; }

            long ware_id = (long)((ComboBoxItem)cb_warehouse.SelectedValue).Tag;

            // The dialog fills name through ref and returns true only when the user confirms.
            if (frm_dialog.ShowInputTextDialog(ref name, wnd, "Box name:", "Enter new box name", "New box"))
            {
                long box_id = __utills.AddBox(name, ware_id);
                // A returned id of 0 is taken as no box created, and the list is left as it is.
                if (box_id != 0)
                {
                    FillBox(box_id, ware_id);
                }
            }            
        }

        private void Page_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return and Escape call the button handlers with null arguments, which those handlers
            // never read.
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
